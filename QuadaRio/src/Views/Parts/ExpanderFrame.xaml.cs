/*
 * A collapsible content view: tapping the header animates the content height and an icon rotation
 * between zero and the content's measured height, and a four-value state tracks progress. Expand
 * and Collapse each cancel the running "ContentHeight" animation before starting their own. An
 * expand animation re-runs Expand when it finishes, which re-measures the content and only settles
 * into Expanded once the height is within one unit of the measurement. Size or child-measure
 * changes while expanded call Expand again, so the height follows the content.
 */
using System.ComponentModel;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Parts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [DesignTimeVisible(true)]
    [ContentProperty(nameof(Content))]
    public partial class ExpanderFrame : ContentView
    {
        #region 实现类仅有的变量

        /// <summary>
        /// Collapsing and Expanding mark an animation in progress; Header_Tapped and Collapse use
        /// them to decide which direction to go next.
        /// </summary>
        public enum ExpansionState { Collapsed, Collapsing, Expanded, Expanding}

        ExpansionState _state;
        /// <summary>
        /// The setter also raises a change for ContentVisible, because that value is derived from
        /// State and has no setter of its own.
        /// </summary>
        public ExpansionState State
        {
            get => _state;
            private set
            {
                _state = value;
                OnPropertyChanged(nameof(State));
                OnPropertyChanged(nameof(ContentVisible));
            }
        }

        /// <summary>
        /// The starting value matches the one Collapse writes when it finishes, so a new frame
        /// shows the collapsed icon.
        /// </summary>
        string _iconText = "\uF078";
        public string IconText
        {
            get => _iconText;
            private set
            {
                _iconText = value;
                OnPropertyChanged(nameof(IconText));
            }
        }

        double _iconRotation = 0;
        public double IconRotation
        {
            get => _iconRotation;
            private set
            {
                _iconRotation = value;
                OnPropertyChanged(nameof(IconRotation));
            }
        }

        /// <summary>
        /// Animated by Expand and Collapse. Expand compares it with the freshly measured height to
        /// decide whether to animate or snap.
        /// </summary>
        double _contentHeight = 0;
        public double ContentHeight
        {
            get => _contentHeight;
            private set
            {
                _contentHeight = value;
                OnPropertyChanged(nameof(ContentHeight));
            }
        }

        #endregion

        #region 静态属性
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(ExpanderFrame));
        public static readonly BindableProperty HeaderBackgroundColorProperty = BindableProperty.Create(nameof(HeaderBackgroundColor), typeof(Color), typeof(ExpanderFrame));
        public static readonly BindableProperty HeaderTextColorProperty = BindableProperty.Create(nameof(HeaderTextColor), typeof(Color), typeof(ExpanderFrame));
        public static readonly BindableProperty ExtraIconProperty = BindableProperty.Create(nameof(ExtraIcon), typeof(string), typeof(ExpanderFrame));
        public static readonly BindableProperty ExtraIconCommandProperty = BindableProperty.Create(nameof(ExtraIconCommand), typeof(ICommand), typeof(ExpanderFrame));
        /// <summary>
        /// Defaults to true. Setting it to false collapses the frame through
        /// EnableExpansionChanged, and Header_Tapped ignores taps while it is false.
        /// </summary>
        public static readonly BindableProperty EnableExpansionProperty = BindableProperty.Create(nameof(EnableExpansion), typeof(bool), typeof(ExpanderFrame), true, propertyChanged: EnableExpansionChanged);


        #endregion


        #region 属性

        public string Title
        {
            set { SetValue(TitleProperty, value); }
            get { return (string)GetValue(TitleProperty); }
        }

        public Color HeaderBackgroundColor
        {
            set { SetValue(HeaderBackgroundColorProperty, value); }
            get { return (Color)GetValue(HeaderBackgroundColorProperty); }
        }

        public Color HeaderTextColor
        {
            set { SetValue(HeaderTextColorProperty, value); }
            get { return (Color)GetValue(HeaderTextColorProperty); }
        }

        public string ExtraIcon
        {
            set { SetValue(ExtraIconProperty, value); }
            get { return (string)GetValue(ExtraIconProperty); }
        }

        public ICommand ExtraIconCommand
        {
            set { SetValue(ExtraIconCommandProperty, value); }
            get { return (ICommand)GetValue(ExtraIconCommandProperty); }
        }

        public bool EnableExpansion
        {
            set { SetValue(EnableExpansionProperty, value); }
            get { return (bool)GetValue(EnableExpansionProperty); }
        }

        #endregion

 
        public ExpanderFrame ()
        {
            InitializeComponent ();
        }

        #region 方法

        // enabble/disable expansion

        static void EnableExpansionChanged(BindableObject obj, object old_value, object new_value)
        {
            // collapse frame if expansion is disabled
            if (!((bool)new_value))
                (obj as ExpanderFrame).Collapse();
        }

        /// <summary>
        /// A child resizing while expanded re-runs Expand so the height follows the new content
        /// size; a change of one unit or less snaps without animating.
        /// </summary>
        protected override void OnChildMeasureInvalidated()
        {
            base.OnChildMeasureInvalidated();

            // recalculate extended height
            if (State == ExpansionState.Expanded)
                Expand();
        }

        /// <summary>
        /// Same re-expansion as above, for cases such as a new width that changes the wrapped
        /// content height.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // recalculate extended height
            if (State == ExpansionState.Expanded)
                Expand();
        }

        private void Header_Tapped(object sender, System.EventArgs e)
        {
            // ignore taps if expansion is disabled
            if (!EnableExpansion)
                return;

            // A tap during Collapsing reverses into Expand; a tap during Expanding or Expanded
            // collapses.
            if (State == ExpansionState.Collapsed || State == ExpansionState.Collapsing)
                Expand();
            else
                Collapse();
        }

        #endregion

        #region 动画

        // show frame
        public void Expand()
        {
            // Cancelling any running expand or collapse animation first keeps two animations from
            // writing ContentHeight at once.
            this.AbortAnimation("ContentHeight");

            // Measures at the current width with unbounded height, so the result is the content's
            // full natural height.
            Size size = Content.Measure(Width, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request;
            double full_height = size.Height;

            // diff between last animation height and new height: if they are very close, don't bother with animation
            if (System.Math.Abs(ContentHeight - full_height) <= 1.0)
            {
                // Reached once the animation has landed: for example, 0 animated to 240 finishes
                // at 240, the re-issued Expand measures 240, the difference is 0, and the frame
                // snaps to Expanded with the expanded icon and rotation reset to 0.
                IconText = "\uF077";
                IconRotation = 0;
                ContentHeight = full_height;
                State = ExpansionState.Expanded;
                return;
            }

            State = ExpansionState.Expanding;
            Animation animation = new Animation();
            // The icon turns 0 to 180 during the animation; the final state swaps the icon text
            // and resets the rotation to 0.
            animation.Add(0, 1, new Animation(x => IconRotation = x, 0, 180, Easing.SinIn));
            animation.Add(0, 1, new Animation(x => ContentHeight = x, ContentHeight, full_height, Easing.SinIn));

            // The animation runs for 100 ms with a 16 ms frame rate. When it finishes, the
            // completion callback calls Expand again so a height that changed mid-animation is
            // picked up.
            this.Animate(
                name: "ContentHeight",
                animation: animation,
                length: 100,
                rate: 16,
                finished: (x, y) => // animation events don't propagate well so we need to re-issue the animation
                {
                    // keep expanding; we need it in case the ContentSize has changed due to rotation etc.
                    Expand();
                }
            );
        }

        // hide frame
        public void Collapse()
        {
            // Only an expanded or expanding frame can collapse; calls in the Collapsed or
            // Collapsing state do nothing.
            if (State != ExpansionState.Expanded && State != ExpansionState.Expanding)
                return;

            this.AbortAnimation("ContentHeight");
            State = ExpansionState.Collapsing;

            Animation animation = new Animation();
            animation.Add(0, 1, new Animation(x => IconRotation = x, 0, 180, Easing.SinIn));
            // The height shrinks from wherever it currently is, so collapsing mid-expansion starts
            // from the partial height.
            animation.Add(0, 1, new Animation(x => ContentHeight = x, ContentHeight, 0, Easing.SinIn));

            this.Animate(
                name: "ContentHeight",
                animation: animation,
                length: 100,
                rate: 16,
                finished: (x, y) =>
                {
                    // Unlike Expand, the final values are set here directly with no re-measure,
                    // since the target height is always 0.
                    IconText = "\uF078";
                    IconRotation = 0;
                    ContentHeight = 0;
                    State = ExpansionState.Collapsed;
                }
            );
        }
        #endregion

        /// <summary>
        /// True while expanding, expanded or collapsing, so the content stays visible until the
        /// collapse animation has completed.
        /// </summary>
        public bool ContentVisible => State != ExpansionState.Collapsed;
    }
}
