/*
 * When the page appears, it shows an activity indicator, hooks DragList_PropertyChanged to
 * dragList's property changes and writes a debug line giving the drawing count of the first site
 * address in the bound list.
 */
using System;
using System.Diagnostics;
using QuadaRio.Model;
using QuadaRio.Services.Navigation;
using QuadaRio.Utils.Navigation;
using QuadaRio.ViewModels.SiteVM;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Site
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SiteAddressView : X2ContentPage, IDestructible
    {
        public SiteAddressView() : base()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            int i = 0;
            int x = 0;
            DisplayActivityIndicator();
            dragList.PropertyChanged += DragList_PropertyChanged;
            base.OnAppearing();
            // With any other binding context, or an empty list, the logged drawing count stays 0.
            if (BindingContext is SiteAddressList vm)
            {
                if ( vm.List.Count > 0 )
                {
                    if (vm.List[0] is SiteAddress sa)
                    {
                        // Only the first entry's drawings are counted.
                        i = sa.DrawingsList.Count;
                    }
                }
            }
            Debug.WriteLine(String.Format("{0} SiteAddresses Loaded with {1} drawings.", x, i));
        }
    }
}
