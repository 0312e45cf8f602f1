/*
 * Keeps an inner Slider and Label in step with five bindable properties. Any property change runs
 * Update, which copies Min, Max and Value into the slider and picks the label text by step index.
 * A user's drag comes back through the slider's ValueChanged, is snapped to the step grid and
 * written to Value. The updating flag marks Update's own writes to the slider so they are not
 * taken as user moves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace QuadaRio.Controls
{
    /// <summary>
    /// A slider from Min to Max that snaps to multiples of Step above Min, with the label of the
    /// current step (Labels[0] at Min, Labels[1] one step up, ...) shown under it.
    /// </summary>
    public class StepSlider : ContentView
    {
        public static readonly BindableProperty MinProperty =
            BindableProperty.Create(nameof(Min), typeof(double), typeof(StepSlider), 0d, propertyChanged: Changed);

        public static readonly BindableProperty MaxProperty =
            BindableProperty.Create(nameof(Max), typeof(double), typeof(StepSlider), 1d, propertyChanged: Changed);

        public static readonly BindableProperty ValueProperty =
            BindableProperty.Create(nameof(Value), typeof(double), typeof(StepSlider), 0d, BindingMode.TwoWay, propertyChanged: Changed);

        public static readonly BindableProperty StepProperty =
            BindableProperty.Create(nameof(Step), typeof(double), typeof(StepSlider), 1d, propertyChanged: Changed);

        public static readonly BindableProperty LabelsProperty =
            BindableProperty.Create(nameof(Labels), typeof(IEnumerable<string>), typeof(StepSlider), null, propertyChanged: Changed);

        public double Min
        {
            get => (double)GetValue(MinProperty);
            set => SetValue(MinProperty, value);
        }

        public double Max
        {
            get => (double)GetValue(MaxProperty);
            set => SetValue(MaxProperty, value);
        }

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double Step
        {
            get => (double)GetValue(StepProperty);
            set => SetValue(StepProperty, value);
        }

        public IEnumerable<string> Labels
        {
            get => (IEnumerable<string>)GetValue(LabelsProperty);
            set => SetValue(LabelsProperty, value);
        }

        readonly Slider slider = new Slider(0, 1, 0);
        readonly Label label = new Label { HorizontalTextAlignment = TextAlignment.Center };
        bool updating;

        public StepSlider()
        {
            slider.ValueChanged += (sender, e) =>
            {
                // Only the user's moves set Value, not the slider following Value in Update.
                if (updating)
                    return;
                // Example: with Min 0 and Step 0.25, a thumb at 0.6 gives 0.6 / 0.25 = 2.4, which
                // rounds to 2, so Value becomes 0.5.
                var snapped = Snap(e.NewValue);
                Value = snapped;
                // When Value already held the snapped number, setting it raises no change and
                // Update does not run, so the thumb is moved back here. The ValueChanged this
                // raises snaps to the same number and stops.
                if (slider.Value != snapped)
                    slider.Value = snapped;
            };
            Content = new StackLayout { Children = { slider, label } };
            Update();
        }

        /// <summary>
        /// With Step zero or negative, values pass through unsnapped. Math.Round rounds halves to
        /// even, so 2.5 steps becomes 2.
        /// </summary>
        double Snap(double value) => Step > 0 ? Min + Math.Round((value - Min) / Step) * Step : value;

        static void Changed(BindableObject obj, object oldValue, object newValue) => ((StepSlider)obj).Update();

        void Update()
        {
            updating = true;
            // A Slider refuses Minimum above Maximum, so the bound that keeps them ordered goes first.
            if (Max > Min)
            {
                // If Max lies above the current Minimum, Maximum can move first; otherwise Minimum
                // must drop first. When Max is not above Min, the old range stays.
                if (Max > slider.Minimum)
                {
                    slider.Maximum = Max;
                    slider.Minimum = Min;
                }
                else
                {
                    slider.Minimum = Min;
                    slider.Maximum = Max;
                }
            }
            slider.Value = Value;
            updating = false;

            // This uses the same rounding as Snap: Value 0.5 with Min 0 and Step 0.25 picks
            // Labels[2]. An index outside Labels, or a null Labels, gives null text.
            int index = Step > 0 ? (int)Math.Round((Value - Min) / Step) : 0;
            label.Text = Labels?.ElementAtOrDefault(index);
        }
    }
}
