// Stand-in for Android.Views and Android.Widget (Mono.Android): a view tree inflated from the app's
// layout XML, with the ids of its Resource class; the window's flags; toasts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Host;
using Android.Runtime;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8,
    }

    [Flags]
    public enum WindowManagerFlags
    {
        AllowLockWhileScreenOn = 0x1,
        KeepScreenOn = 0x80,
        Fullscreen = 0x400,
        ShowWhenLocked = 0x80000,
        TurnScreenOn = 0x200000,
    }

    [Flags]
    public enum WindowFeatures
    {
        NoTitle = 1,
    }

    public class Window : Java.Lang.Object
    {
        public WindowManagerFlags Flags { get; private set; }

        public WindowFeatures Features { get; internal set; }

        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;

        public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
    }

    public class View : Java.Lang.Object
    {
        public View(Context context) => Context = context;

        public Context Context { get; }

        public int Id { get; set; }

        public ViewStates Visibility { get; set; }

        public Drawable Background { get; set; } = new Drawable();

        public ColorStateList BackgroundTintList { get; set; }

        public List<View> Children { get; } = new List<View>();

        public event EventHandler Click;

        public void SetBackground(Drawable background) => Background = background;

        public bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return Click != null;
        }

        /// <summary>
        /// Views with no id keep Id 0 here, not Android's NO_ID (-1), and Inflate also gives 0 to
        /// an id missing from the Resource table. So FindViewById&lt;T&gt;(0) returns the first
        /// such view, where Android returns null for NO_ID.
        /// </summary>
        public T FindViewById<T>(int id) where T : View =>
            Id == id ? this as T : Children.Select(c => c.FindViewById<T>(id)).FirstOrDefault(v => v != null);

        internal void Detach()
        {
            (Background as AnimationDrawable)?.Stop();
            foreach (var child in Children)
                child.Detach();
        }
    }

    // Builds the view tree of a layout resource, as LayoutInflater does from the compiled XML.
    static class LayoutInflater
    {
        static readonly XNamespace android = "http://schemas.android.com/apk/res/android";

        public static View Inflate(Context context, int layoutId)
        {
            var (type, name) = ResourceIdManager.Lookup(layoutId);
            if (type != "layout")
                throw new InvalidOperationException($"Resource #0x{layoutId:x} is a {type}, not a layout");
            return Build(context, ResourceIdManager.LoadXml($"layout/{name}.xml").Root);
        }

        static View Build(Context context, XElement e)
        {
            // Tags other than these four become a plain View, where Android's inflater would
            // create the named class or throw InflateException. Only the id, visibility,
            // background and text attributes are read, and background only as a colour.
            View view = e.Name.LocalName switch
            {
                "TextView" => new Android.Widget.TextView(context),
                "Button" => new Android.Widget.Button(context),
                "EditText" => new Android.Widget.EditText(context),
                "androidx.constraintlayout.widget.ConstraintLayout" => new AndroidX.ConstraintLayout.Widget.ConstraintLayout(context),
                _ => new View(context),
            };
            var id = (string)e.Attribute(android + "id");
            if (id != null)
                view.Id = ResourceIdManager.IdOf("id", id.Substring(id.IndexOf('/') + 1));
            view.Visibility = (string)e.Attribute(android + "visibility") switch
            {
                "gone" => ViewStates.Gone,
                "invisible" => ViewStates.Invisible,
                _ => ViewStates.Visible,
            };
            var background = (string)e.Attribute(android + "background");
            if (background != null)
                view.Background = new ColorDrawable(AppResources.Color(background));
            if (view is Android.Widget.TextView text)
                text.Text = AppResources.Text((string)e.Attribute(android + "text"));
            foreach (var child in e.Elements())
                view.Children.Add(Build(context, child));
            return view;
        }
    }

    // The app's values resources (colors, strings) from Resources/values/*.xml.
    static class AppResources
    {
        public static Color Color(string reference)
        {
            if (!reference.StartsWith("@"))
                return Android.Graphics.Color.ParseColor(reference);
            return Android.Graphics.Color.ParseColor(Value("color", reference.Substring(reference.IndexOf('/') + 1)));
        }

        public static string Text(string reference) =>
            reference != null && reference.StartsWith("@string/") ? Value("string", reference.Substring(8)) : reference ?? "";

        public static string Value(string type, string name)
        {
            var value = ResourceIdManager.LoadValues().SelectMany(d => d.Root.Elements(type))
                .FirstOrDefault(x => (string)x.Attribute("name") == name)?.Value
                ?? throw new InvalidOperationException($"Resources$NotFoundException: {type}/{name}");
            return value.StartsWith("@") && type == "color" ? Value("color", value.Substring(value.IndexOf('/') + 1)) : value;
        }
    }
}

namespace Android.Widget
{
    public class TextView : Android.Views.View
    {
        public TextView(Context context) : base(context)
        {
        }

        public string Text { get; set; } = "";
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }

    public class Toast : Java.Lang.Object
    {
        readonly string text;
        readonly ToastLength duration;

        Toast(string text, ToastLength duration)
        {
            this.text = text;
            this.duration = duration;
        }

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text, duration);

        public void Show() => Phone.ShowToast(text, duration);
    }
}
