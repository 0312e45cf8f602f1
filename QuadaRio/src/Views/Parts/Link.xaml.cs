/*
 * A label that works as a link: its Tapped handler passes the Target string to Command when one is
 * bound, otherwise opens Target through the Xamarin.Essentials Launcher.
 */
using System;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Parts
{
    [XamlCompilation(XamlCompilationOptions.Compile), ContentProperty("Text")]
    public partial class Link : Label
    {
        public Link()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A non-null Command replaces the default launch entirely, and Target becomes its execute
        /// parameter.
        /// </summary>
        private void Tapped(object sender, EventArgs e)
        {
            if (Command != null)
                Command.Execute(Target);
            else
                Launcher.OpenAsync(Target);
        }

        /// <summary>
        /// Target is bindable, so it can come from data binding; it serves as both the launch URI
        /// and the command parameter.
        /// </summary>
        public static readonly BindableProperty TargetProperty = BindableProperty.Create("Target", typeof(string), typeof(Link));
        public string Target
        {
            get { return (string)GetValue(TargetProperty); }
            set { SetValue(TargetProperty, value); }
        }

        public static readonly BindableProperty CommandProperty = BindableProperty.Create("Command", typeof(ICommand), typeof(Link));
        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }
    }
}
