namespace QuadaRio.ViewModels
{
    /// <summary>
    /// One entry of an address page menu: a stat to graph or a command to run, named by Key.
    /// </summary>
    public class AddressActionItem
    {
        public AddressActionItem(string key, string icon, string displayName)
        {
            Key = key;
            Icon = icon;
            DisplayName = displayName;
        }

        public string Key { get; }
        public string Icon { get; }
        public string DisplayName { get; }
    }
}
