/*
 * Resolves a tooltip effect by the name BravaLor.TooltipEffect, driven by two attached properties:
 * Text, and Position, which defaults to Bottom. Setting Text runs OnTextChanged, which adds the
 * effect to the view when the text is non-empty and removes it when the text is null or empty.
 * Changing Position alone neither adds nor removes the effect.
 */
using System.Linq;
using Xamarin.Forms;

namespace QuadaRio.Controls.Effects
{
    public class TooltipEffect : RoutingEffect
    {
        public static readonly BindableProperty TextProperty = BindableProperty.CreateAttached("Text", typeof(string), typeof(TooltipEffect), string.Empty, propertyChanged: OnTextChanged);
        public static readonly BindableProperty PositionProperty = BindableProperty.CreateAttached("Position", typeof(TooltipPosition), typeof(TooltipEffect), TooltipPosition.Bottom);

        public TooltipEffect()
            : base("BravaLor.TooltipEffect")
        {
        }

        public static string GetText(BindableObject view)
        {
            return (string)view.GetValue(TextProperty);
        }

        public static void SetText(BindableObject view, string text)
        {
            view.SetValue(TextProperty, text);
        }

        public static TooltipPosition GetPosition(BindableObject view)
        {
            return (TooltipPosition)view.GetValue(PositionProperty);
        }

        public static void SetPosition(BindableObject view, TooltipPosition position)
        {
            view.SetValue(PositionProperty, position);
        }

        private static void OnTextChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Only a View has an Effects collection, so other bindable objects keep the attached
            // text but get no effect.
            if (!(bindable is View view))
                return;

            if (!string.IsNullOrEmpty((string)newValue))
            {
                // The effect is added only when the view does not already have one.
                if (!view.Effects.Any(e => e is TooltipEffect))
                    view.Effects.Add(new TooltipEffect());
            }
            else
            {
                // Only the first match is removed; the guard on adding keeps at most one effect
                // when it was added here.
                var effectToRemove = view.Effects.FirstOrDefault(e => e is TooltipEffect);
                if (effectToRemove != null)
                    view.Effects.Remove(effectToRemove);
            }
        }
    }
}
