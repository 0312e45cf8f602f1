// Stand-in for Xamarin.CommunityToolkit.Extensions.TranslateExtension: {xct:Translate Key} is a
// one-way binding to the key's string in LocalizationResourceManager, so it follows the culture.
using System;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Xamarin.CommunityToolkit.Extensions
{
    [ContentProperty(nameof(Text))]
    public class TranslateExtension : IMarkupExtension<BindingBase>
    {
        public string Text { get; set; }

        public string StringFormat { get; set; }

        public BindingBase ProvideValue(IServiceProvider serviceProvider) =>
            new Binding
            {
                Mode = BindingMode.OneWay,
                Path = $"[{Text}]",
                Source = LocalizationResourceManager.Current,
                StringFormat = StringFormat
            };

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
    }
}
