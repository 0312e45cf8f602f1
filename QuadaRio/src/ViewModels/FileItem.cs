/*
 * Copies an S3File into display strings once, at construction; only IsVisible changes later, as a
 * bindable property that the file search sets so rows hide without the list being rebuilt.
 */
using Xamarin.Forms;
using QuadaRio.API;
using QuadaRio.Utils.Extensions;

namespace QuadaRio.ViewModels
{
    /// <summary>
    /// One stored file of an address, as FileListDialog lists it.
    /// </summary>
    public class FileItem : BindableObject
    {
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(FileItem), true);

        public FileItem(S3File file)
        {
            Name = file.Name;
            Size = file.Size.BytesToString();
            Changed = file.Changed;
            // The pre-signed link wins, and the direct link is used only when the pre-signed one
            // is null.
            Link = file.PreSignedLink ?? file.DirectLink;
        }

        public string Name { get; }
        public string Size { get; }
        public string Changed { get; }
        public string Link { get; }

        public bool IsVisible
        {
            get => (bool)GetValue(IsVisibleProperty);
            set => SetValue(IsVisibleProperty, value);
        }
    }
}
