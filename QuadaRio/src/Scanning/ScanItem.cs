using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;
using QuadaRio.API;
using QuadaRio.Model;

namespace QuadaRio.Scanning
{
    /// <summary>
    /// One scanned device. Its JSON form (AddressID, Name, System, SignalType) is an entry of the
    /// address list the cloud adds to a site. The device's info from the cloud is kept in
    /// FakeAddress, an address that belongs to no site.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ScanItem : BindableObject, IDisposable
    {
        private string _name;
        private bool _isLoading;

        /// <param name="code">The scanned text; it also stands as the address ID until the cloud
        /// knows the device.</param>
        public ScanItem(string code)
        {
            Code = code;
            AddressID = code;
        }

        public string Code { get; }

        [JsonProperty]
        public string AddressID { get; set; }

        [JsonProperty]
        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        [JsonProperty]
        public string System { get; set; }

        [JsonProperty]
        public string SignalType { get; set; }

        public Address FakeAddress { get; private set; }

        public bool HasInfo => FakeAddress != null;

        public string StatusText => FakeAddress?.CombinedStatusText.Localized;

        public string Timestamp => FakeAddress?.Values.TemperatureTimestamp;

        public bool IsLoading
        {
            get => _isLoading;
            private set
            {
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }

        /// <summary>
        /// Asks the cloud what device the code belongs to. A name typed by the user is kept.
        /// </summary>
        public async Task UpdateInfo(Cloud cloud)
        {
            IsLoading = true;
            try
            {
                var info = await cloud.ScannedMacInfo(Code);
                FakeAddress?.Dispose();
                FakeAddress = null;
                if (info != null)
                {
                    var address = new Address(cloud, info);
                    address.UpdateFrom(info);
                    FakeAddress = address;
                    AddressID = address.ID;
                    System = address.System;
                    SignalType = address.SignalType;
                    if (string.IsNullOrWhiteSpace(Name))
                        Name = address.Name;
                }
            }
            finally
            {
                IsLoading = false;
                OnPropertyChanged(null);
            }
        }

        public void Dispose()
        {
            FakeAddress?.Dispose();
            FakeAddress = null;
        }
    }
}
