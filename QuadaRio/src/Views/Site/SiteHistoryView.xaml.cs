/*
 * Turns taps on history cells into command calls: the constructor binds EntryTapCommand to the
 * binding context's EntryTapped member, and the tap handler passes the tapped cell's log entry to
 * it.
 */
using System;
using System.Windows.Input;
using QuadaRio.ViewModels.SiteVM;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Site
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SiteHistoryView : X2ContentPage
	{
        public static readonly BindableProperty EntryTapCommandProperty = BindableProperty.Create(
            "EntryTapCommand", 
            typeof(ICommand),
            typeof(SiteHistoryView));

        public ICommand EntryTapCommand
        {
            get => (ICommand)GetValue(EntryTapCommandProperty);
            set => SetValue(EntryTapCommandProperty, value);
        }
        
        public SiteHistoryView ()
		{
            InitializeComponent ();
            // The path resolves against the page's BindingContext, so the command stays null until
            // a context is assigned.
            this.SetBinding(EntryTapCommandProperty, nameof(SiteHistoryList.EntryTapped));
        }
        
        private void HistoryCell_Tapped(object sender, EventArgs e)
        {
            // Taps on cells whose context is not a log entry are ignored.
            if (sender is BindableObject ctrl &&
                ctrl.BindingContext is API.LogEntry entry)
            {
                EntryTapCommand?.Execute(entry);
            }
        }
    }
}
