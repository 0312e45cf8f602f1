// Stand-in for Android.Net.Uri (Mono.Android): a parsed URI string.
namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        readonly string text;

        Uri(string text) => this.text = text;

        public string Scheme => text.IndexOf(':') is var i && i > 0 ? text.Substring(0, i) : null;

        public string Host => System.Uri.TryCreate(text, System.UriKind.Absolute, out var u) ? u.Host : null;

        public static Uri Parse(string uriString) => new Uri(uriString);

        public override string ToString() => text;
    }
}
