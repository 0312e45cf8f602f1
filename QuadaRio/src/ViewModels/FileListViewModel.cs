/*
 * Starts fetching an address's files from the cloud as soon as it is constructed, without
 * awaiting, and exposes them as FileItems alongside a Loading flag. The search text filters the
 * list by toggling each item's IsVisible rather than replacing Files, and OpenLink hands a link
 * string to the system launcher.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using QuadaRio.Model;
using QuadaRio.Utils;
using QuadaRio.Utils.Extensions;
using QuadaRio.ViewModels.Base;

namespace QuadaRio.ViewModels
{
    /// <summary>
    /// The files stored for an address; shown in FileListDialog, which opens a file's link.
    /// </summary>
    public class FileListViewModel : BaseViewModel<Address>
    {
        private string _searchText;

        public FileListViewModel(Context ctx, Address address) : base(ctx, address)
        {
            OpenLink = new AsyncCommand(link => link is string uri ? Launcher.OpenAsync(uri) : Task.CompletedTask);
            // Not awaited, so the constructor returns at once; Loading stays true and Files stays
            // empty until the fetch completes.
            LoadFiles().FireAndForget();
        }

        public bool Loading { get; private set; } = true;

        public IReadOnlyList<FileItem> Files { get; private set; } = new FileItem[0];

        public bool HasFiles => Files.Count > 0;

        public AsyncCommand OpenLink { get; }

        /// <summary>
        /// Hides the files whose name does not contain the text.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                foreach (var file in Files)
                {
                    // This is a case-insensitive substring match. A null or empty text shows every
                    // file, and a file with a null name is hidden by any non-empty text.
                    file.IsVisible = string.IsNullOrEmpty(value) || (file.Name ?? "").ToLowerInvariant().Contains(value.ToLowerInvariant());
                }
            }
        }

        private async Task LoadFiles()
        {
            var files = await Model.Cloud.GetAddressFiles(Model.Site.ID, Model.ID);
            Files = files.Select(file => new FileItem(file)).ToList();
            Loading = false;
            // A null property name raises the change for all properties, so Loading, Files and
            // HasFiles refresh together.
            OnPropertyChanged(null);
        }
    }
}
