/*
 * Builds the list templates for the address view: a plain drawing-item template and a group header
 * showing the translated group key with visible and total counts. Header styling values come from
 * LookupResource, which prefers page resources over application resources.
 */
using System.Timers;
using QuadaRio.Controls;
using QuadaRio.Model;
using QuadaRio.Resources;
using QuadaRio.Utils.Navigation;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Xaml.Diagnostics;


namespace QuadaRio.Views.Site
{
  public partial class SiteAddressView : X2ContentPage, IDestructible
  {
    private DataTemplate CreateDrawingItemTemplate()
    {
      return new DataTemplate(() => new DrawingItemView());
    }

    private DataTemplate CreateAddressGroupHeaderTemplate()
    {
      return new DataTemplate(() =>
      {
        var label = new Label();
        // Dynamic resource, so the colour follows later changes to that resource.
        label.SetDynamicResource(Label.TextColorProperty, "SecondaryBackground");
        label.FontSize = (double)LookupResource("MediumFontSize");
        label.Padding = new Thickness(5);
        label.HorizontalTextAlignment = TextAlignment.Center;
        label.Margin = new Thickness(0, 15, 0, 0);

        // For example, VisibleCount 3 and Count 5 render as "<translated key> (3/5)".
        var text = new MultiBinding { StringFormat = "{0} ({1}/{2})" };
        text.Bindings.Add(new Binding("Key",
          converter: (IValueConverter)LookupResource("I18nConverter"),
          converterParameter: "AddressGroup_"));
        text.Bindings.Add(new Binding("VisibleCount"));
        text.Bindings.Add(new Binding("Count"));
        label.SetBinding(Label.TextProperty, text);

        return label;
      });
    }

    private object LookupResource(string key)
    {
      // A page-level entry shadows an application-level one with the same key.
      if (Resources != null && Resources.TryGetValue(key, out var value) || Application.Current.Resources.TryGetValue(key, out value))
        return value;
      // Only reached when neither dictionary has the key, so the indexer throws.
      return Application.Current.Resources[key];
    }
  }
}
