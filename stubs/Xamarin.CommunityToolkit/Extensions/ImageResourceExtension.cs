// Stand-in for Xamarin.CommunityToolkit.Extensions.ImageResourceExtension: an image from a
// resource embedded in the app's assembly, named by its resource Id.
using System;
using System.Linq;
using System.Reflection;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Xamarin.CommunityToolkit.Extensions
{
    [ContentProperty(nameof(Id))]
    public class ImageResourceExtension : IMarkupExtension<ImageSource>
    {
        public string Id { get; set; }

        // The page's own assembly first, then the app's, then any loaded one that has the resource.
        public ImageSource ProvideValue(IServiceProvider serviceProvider)
        {
            if (Id == null)
                return null;
            var root = (serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject;
            var candidates = new[] { root?.GetType().Assembly, Application.Current?.GetType().Assembly }
                .Concat(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic));
            var assembly = candidates.FirstOrDefault(a => a != null && a.GetManifestResourceNames().Contains(Id));
            return assembly == null ? null : ImageSource.FromResource(Id, assembly);
        }

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
    }
}
