/*
 * Builds the site settings page in code as a centred, scrollable stack of setting blocks, with
 * section titles, a divider before the delete block and a refresh toolbar item. Each block reads
 * its value by binding path from the page's binding context and changes it through a named setter
 * or a bound command. Titles and explanations come from translation bindings.
 */
using System;
using System.Collections.Generic;
using Microsoft.AppCenter.Crashes;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using QuadaRio.Controls;
using QuadaRio.Views.Parts;

namespace QuadaRio.Views.Settings.Site
{
    public partial class SiteSettingsView : X2ContentPage
    {
        private void InitializeComponent()
        {
            this.SetBinding(TitleProperty, "Site.Name");
            SetDynamicResource(BackgroundColorProperty, "PrimaryBackground");

            var refreshItem = new ToolbarItem();
            refreshItem.SetBinding(MenuItem.TextProperty, Translate("Refresh"));
            refreshItem.IconImageSource = (ImageSource)StaticResource("RefreshIcon");
            refreshItem.SetBinding(MenuItem.CommandProperty, "LoadInfo");
            ToolbarItems.Add(refreshItem);

            var scroll = new ScrollView
            {
                WidthRequest = 400d,
                HorizontalOptions = LayoutOptions.Center
            };
            var stack = new StackLayout { Padding = new Thickness(5d) };

            var nameBlock = CreateBlock(SettingType.String, "Name", "\uF5B7");
            nameBlock.SetBinding(SettingBlock.TextProperty, "Site.Name");
            nameBlock.SetValue(SettingBlock.SetterProperty, "SetName");
            stack.Children.Add(nameBlock);

            var descriptionBlock = CreateBlock(SettingType.String, "Description", "\uF05A");
            descriptionBlock.SetBinding(SettingBlock.TextProperty, "Site.Description");
            descriptionBlock.SetValue(SettingBlock.SetterProperty, "SetDescription");
            stack.Children.Add(descriptionBlock);

            var locationBlock = CreateBlock(SettingType.String, "Location", "\uF3C5");
            locationBlock.SetBinding(SettingBlock.TextProperty, "Site.Location");
            locationBlock.SetValue(SettingBlock.SetterProperty, "SetLocation");
            stack.Children.Add(locationBlock);

            var addressBlock = CreateBlock(SettingType.String, "LocationAddress", "\uF3C5");
            addressBlock.SetBinding(SettingBlock.TextProperty, "Site.Address");
            addressBlock.SetValue(SettingBlock.SetterProperty, "SetAddress");
            stack.Children.Add(addressBlock);

            var cityBlock = CreateBlock(SettingType.String, "LocationCity", "\uF64F");
            cityBlock.SetBinding(SettingBlock.TextProperty, "Site.City");
            cityBlock.SetValue(SettingBlock.SetterProperty, "SetCity");
            stack.Children.Add(cityBlock);

            var coordinatesBlock = CreateBlock(SettingType.Command, "Coordinates", "\uF59F");
            coordinatesBlock.SetBinding(SettingBlock.TextProperty, "Site.CoordinatesString");
            coordinatesBlock.SetBinding(IsVisibleProperty, "CanChangeCoordinates");
            coordinatesBlock.SetBinding(SettingBlock.CommandProperty, "SelectCoordinates");
            stack.Children.Add(coordinatesBlock);

            var tempSetPointBlock = CreateBlock(SettingType.Numeric, "TempSetPoint", "\uF2C9");
            tempSetPointBlock.SetBinding(SettingBlock.TextProperty, "Site.TempSetPoint");
            tempSetPointBlock.SetValue(SettingBlock.SetterProperty, "SetTempSetPoint");
            stack.Children.Add(tempSetPointBlock);

            stack.Children.Add(CreateTitle("Addresses"));

            var addressesBlock = CreateBlock(SettingType.ViewModel, "Addresses", "\uF03A");
            addressesBlock.SetBinding(SettingBlock.TextProperty, "AddressListViewModel.AddressCountText.Localized");
            addressesBlock.SetValue(SettingBlock.ActionIconProperty, "\uF0C9");
            addressesBlock.SetBinding(SettingBlock.IsLoadingProperty, "Site.UpdateAddresses.IsExecuting");
            addressesBlock.SetBinding(SettingBlock.ViewModelProperty, "AddressListViewModel");
            stack.Children.Add(addressesBlock);

            var scanBlock = CreateBlock(SettingType.ViewModel, "ScanQRCode", "\uF029");
            scanBlock.SetBinding(SettingBlock.TextProperty, Translate("ScanQRCodeExplanation"));
            scanBlock.SetValue(SettingBlock.ActionIconProperty, "\uF030");
            scanBlock.SetBinding(SettingBlock.ViewModelProperty, "ScanViewModel");
            scanBlock.IsVisible = Device.Idiom != TargetIdiom.Desktop;
            stack.Children.Add(scanBlock);

            var csvImportBlock = CreateBlock(SettingType.Command, "CSVImport", "\uF15B");
            csvImportBlock.SetBinding(SettingBlock.TextProperty, Translate("CSVImportExplanation"));
            csvImportBlock.SetValue(SettingBlock.ActionIconProperty, "\uF019");
            csvImportBlock.SetBinding(SettingBlock.CommandProperty, "ImportCsv");
            csvImportBlock.IsVisible = Device.Idiom == TargetIdiom.Desktop;
            stack.Children.Add(csvImportBlock);

            var zonesBlock = CreateBlock(SettingType.ViewModel, "Zones", "\uF24D");
            zonesBlock.SetBinding(SettingBlock.TextProperty, "ZoneCountText.Localized");
            zonesBlock.SetValue(SettingBlock.ActionIconProperty, "\uF0C9");
            zonesBlock.SetBinding(SettingBlock.IsLoadingProperty, "Site.UpdateAddresses.IsExecuting");
            zonesBlock.SetBinding(SettingBlock.ViewModelProperty, "ZoneListViewModel");
            stack.Children.Add(zonesBlock);

            var structureBlock = CreateBlock(SettingType.ViewModel, "TreeStructure", "\uF0E8");
            structureBlock.SetBinding(SettingBlock.TextProperty, "DrawingCountText.Localized");
            structureBlock.SetValue(SettingBlock.ActionIconProperty, "\uF0C9");
            structureBlock.SetBinding(SettingBlock.IsLoadingProperty, "Site.UpdateSite.IsExecuting");
            structureBlock.SetBinding(SettingBlock.ViewModelProperty, "StructureViewModel");
            stack.Children.Add(structureBlock);

            stack.Children.Add(CreateTitle("Access"));

            var joinBlock = CreateBlock(SettingType.Command, "SiteJoin", "\uF52B");
            joinBlock.SetBinding(SettingBlock.TextProperty, Translate("SiteJoinDescription"));
            joinBlock.SetValue(SettingBlock.ActionIconProperty, "\uF2F6");
            joinBlock.SetBinding(IsVisibleProperty, "CanJoinSite");
            joinBlock.SetBinding(SettingBlock.CommandProperty, "JoinSite");
            stack.Children.Add(joinBlock);

            var siteCodeBlock = CreateBlock(SettingType.ViewModel, "SiteCode", "\uF02A");
            siteCodeBlock.SetBinding(SettingBlock.TextProperty, "SiteCodeViewModel.SiteCodeDescription");
            siteCodeBlock.SetBinding(SettingBlock.ViewModelProperty, "SiteCodeViewModel");
            stack.Children.Add(siteCodeBlock);

            var guestAccessBlock = CreateBlock(SettingType.Enum, "DefaultGuestAccess", "\uF023");
            guestAccessBlock.SetBinding(SettingBlock.TextProperty, "DefaultGuestAccessDescription");
            guestAccessBlock.SetBinding(SettingBlock.OptionsProperty, "DefaultGuestAccessOptions");
            guestAccessBlock.SetValue(SettingBlock.SetterProperty, "SetDefaultGuestAccess");
            stack.Children.Add(guestAccessBlock);

            var guestSmsBlock = CreateBlock(SettingType.Switch, "AllowGuestSMS", "\uF7CD");
            guestSmsBlock.SetBinding(SettingBlock.TextProperty, Translate("AllowGuestSMSExplanation"));
            guestSmsBlock.SetBinding(SettingBlock.IsCheckedProperty, "Site.AllowGuestSMS");
            guestSmsBlock.SetValue(SettingBlock.SetterProperty, "SetAllowGuestSMS");
            stack.Children.Add(guestSmsBlock);

            var usersBlock = CreateBlock(SettingType.ViewModel, "Users", "\uF0C0");
            usersBlock.SetBinding(SettingBlock.TextProperty, "UserListViewModel.UserCountText");
            usersBlock.SetValue(SettingBlock.ActionIconProperty, "\uF0C9");
            usersBlock.SetBinding(SettingBlock.IsLoadingProperty, "Site.UpdateUsers.IsExecuting");
            usersBlock.SetBinding(SettingBlock.ViewModelProperty, "UserListViewModel");
            stack.Children.Add(usersBlock);

            var leaveBlock = CreateBlock(SettingType.Command, "SiteLeave", "\uF52B");
            leaveBlock.SetBinding(SettingBlock.TextProperty, Translate("SiteLeaveDescription"));
            leaveBlock.SetValue(SettingBlock.ActionIconProperty, "\uF2F5");
            leaveBlock.SetBinding(IsVisibleProperty, "CanLeaveSite");
            leaveBlock.SetBinding(SettingBlock.CommandProperty, "LeaveSite");
            stack.Children.Add(leaveBlock);

            var divider = new BoxView { StyleClass = new List<string> { "Divider" } };
            stack.Children.Add(divider);

            var deleteBlock = CreateBlock(SettingType.Command, "SiteDelete", "\uF071");
            deleteBlock.SetBinding(SettingBlock.TextProperty, "DeleteSiteText");
            deleteBlock.SetDynamicResource(SettingBlock.IconColorProperty, "WarningBackground");
            deleteBlock.SetValue(SettingBlock.ActionIconProperty, "\uF1F8");
            deleteBlock.SetBinding(IsEnabledProperty, "CanDeleteSite");
            deleteBlock.SetBinding(SettingBlock.CommandProperty, "DeleteSite");
            stack.Children.Add(deleteBlock);

            scroll.Content = stack;
            Content = scroll;
        }

        internal static SettingBlock CreateBlock(SettingType type, string titleKey, string icon)
        {
            var block = new SettingBlock();
            block.SetValue(SettingBlock.TypeProperty, type);
            block.SetBinding(SettingBlock.TitleProperty, Translate(titleKey));
            block.SetValue(SettingBlock.IconProperty, icon);
            return block;
        }

        internal static TitleLabel CreateTitle(string textKey)
        {
            var title = new TitleLabel();
            title.SetBinding(TitleLabel.TextProperty, Translate(textKey));
            return title;
        }

        internal static BindingBase Translate(string key)
        {
            return new TranslateExtension { Text = key }.ProvideValue(null);
        }

        private object StaticResource(string key)
        {
            // Page-level resources take precedence; only a key missing there is looked up in the
            // application's resources.
            if (Resources.TryGetValue(key, out object value))
                return value;
            return Application.Current.Resources[key];
        }
    }
}
