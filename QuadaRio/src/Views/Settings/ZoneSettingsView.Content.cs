/*
 * Builds the zone settings page in code. A toolbar refresh is bound to the site's address update,
 * and below it a scrolling stack of setting blocks takes its texts, commands and setter names from
 * binding paths on the page's BindingContext.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using QuadaRio.Controls;
using static QuadaRio.Views.Settings.Site.SiteSettingsView;

namespace QuadaRio.Views.Settings
{
    public partial class ZoneSettingsView : X2ContentPage
    {
        /// <summary>
        /// Builds the page in code with SiteSettingsView's helpers: one block per setting that
        /// ZoneSettingsViewModel offers, bound to the page's BindingContext.
        /// </summary>
        private void InitializeComponent()
        {
            this.SetBinding(TitleProperty, "Zone.Name");
            SetDynamicResource(BackgroundColorProperty, "PrimaryBackground");

            var refreshItem = new ToolbarItem();
            refreshItem.SetBinding(MenuItem.TextProperty, Translate("Refresh"));
            refreshItem.IconImageSource = (ImageSource)Application.Current.Resources["RefreshIcon"];
            refreshItem.SetBinding(MenuItem.CommandProperty, "Site.UpdateAddresses");
            ToolbarItems.Add(refreshItem);

            var stack = new StackLayout { Padding = new Thickness(5d) };

            var nameBlock = CreateBlock(SettingType.String, "Name", "\uF5B7");
            nameBlock.SetBinding(SettingBlock.TextProperty, "Zone.Name");
            nameBlock.SetValue(SettingBlock.SetterProperty, "SetName");
            stack.Children.Add(nameBlock);

            var detectorsBlock = CreateBlock(SettingType.ViewModel, "Detectors", "\uF03A");
            detectorsBlock.SetBinding(SettingBlock.TextProperty, "DetectorCountText");
            detectorsBlock.SetValue(SettingBlock.ActionIconProperty, "\uF0C9");
            detectorsBlock.SetBinding(SettingBlock.IsLoadingProperty, "Site.UpdateAddresses.IsExecuting");
            detectorsBlock.SetBinding(SettingBlock.ViewModelProperty, "DetectorSelectionViewModel");
            stack.Children.Add(detectorsBlock);

            var outputsBlock = CreateBlock(SettingType.ViewModel, "AlarmOutputs", "\uF0F3");
            outputsBlock.SetBinding(SettingBlock.TextProperty, "OutputsCountText");
            outputsBlock.SetValue(SettingBlock.ActionIconProperty, "\uF0C9");
            outputsBlock.SetBinding(SettingBlock.ViewModelProperty, "ListOutputsViewModel");
            stack.Children.Add(outputsBlock);

            stack.Children.Add(CreateTitle("ZoneAlarm"));
            stack.Children.Add(CreateDelayBlock("ArmDelay", "Zone.ArmDelay", "SetArmDelay"));
            stack.Children.Add(CreateDelayBlock("AlarmDelay", "Zone.AlarmDelay", "SetAlarmDelay"));
            stack.Children.Add(CreateSwitchBlock("EnableDelay", "\uF2F2", "Zone.EnableDelay", "SetEnableDelay"));
            stack.Children.Add(CreateSwitchBlock("EnableRdAck", "\uF00C", "Zone.EnableRdAck", "SetEnableRdAck"));
            stack.Children.Add(CreateSwitchBlock("EnableAutoRestore", "\uF2F9", "Zone.EnableAutoRestore", "SetEnableAutoRestore"));
            stack.Children.Add(CreateSwitchBlock("TempVerification", "\uF2C9", "Zone.TempVerification", "SetTempVerification"));
            stack.Children.Add(CreateSwitchBlock("TwoAlarmVerification", "\uF560", "Zone.TwoAlarmVerification", "SetTwoAlarmVerification"));
            stack.Children.Add(CreateSwitchBlock("DashboardVisible", "\uF06E", "Zone.DashboardVisible", "SetDashboardVisible"));
            stack.Children.Add(CreateSwitchBlock("DisableOnAck", "\uF05E", "Zone.DisableOnAck", "SetDisableOnAck"));

            stack.Children.Add(CreateTitle("AlarmCenter"));

            var arcBlock = CreateBlock(SettingType.Enum, "AlarmCenter", "\uF519");
            arcBlock.SetBinding(SettingBlock.TextProperty, "ArcName");
            arcBlock.SetBinding(SettingBlock.OptionsProperty, "ArcReceiverOptions");
            arcBlock.SetBinding(SettingBlock.CommandProperty, "SetArcReceiver");
            arcBlock.SetBinding(SettingBlock.IsLoadingProperty, "ArcSemaphore.IsBusy");
            stack.Children.Add(arcBlock);

            var arcUsernameBlock = CreateBlock(SettingType.String, "ArcUsername", "\uF007");
            arcUsernameBlock.SetBinding(SettingBlock.TextProperty, "Zone.ArcUsername");
            arcUsernameBlock.SetBinding(SettingBlock.CommandProperty, "SetArcUsername");
            stack.Children.Add(arcUsernameBlock);

            var arcPasswordBlock = CreateBlock(SettingType.String, "ArcPassword", "\uF084");
            arcPasswordBlock.SetBinding(SettingBlock.CommandProperty, "SetArcPassword");
            stack.Children.Add(arcPasswordBlock);

            var arcAreaBlock = CreateBlock(SettingType.String, "ArcAreaID", "\uF24D");
            arcAreaBlock.SetBinding(SettingBlock.TextProperty, "Zone.ArcAreaID");
            arcAreaBlock.SetValue(SettingBlock.SetterProperty, "SetArcAreaID");
            stack.Children.Add(arcAreaBlock);

            stack.Children.Add(new BoxView { StyleClass = new List<string> { "Divider" } });

            var deleteBlock = CreateBlock(SettingType.Command, "ZoneDelete", "\uF071");
            deleteBlock.SetBinding(SettingBlock.TextProperty, "Zone.Name");
            deleteBlock.SetDynamicResource(SettingBlock.IconColorProperty, "WarningBackground");
            deleteBlock.SetValue(SettingBlock.ActionIconProperty, "\uF1F8");
            deleteBlock.SetBinding(SettingBlock.CommandProperty, "DeleteZone");
            stack.Children.Add(deleteBlock);

            Content = new ScrollView
            {
                WidthRequest = 400d,
                HorizontalOptions = LayoutOptions.Center,
                Content = stack
            };
        }

        /// <summary>
        /// Delay settings are numeric blocks with seconds prompts, and the setter name is stored as
        /// a plain value rather than bound.
        /// </summary>
        private static SettingBlock CreateDelayBlock(string titleKey, string path, string setter)
        {
            var block = CreateBlock(SettingType.Numeric, titleKey, "\uF2F2");
            block.SetBinding(SettingBlock.TextProperty, path);
            block.SetBinding(SettingBlock.PromptProperty, Translate("Seconds"));
            block.SetBinding(SettingBlock.PromptFormattedProperty, Translate("SecondsFormatted"));
            block.SetValue(SettingBlock.SetterProperty, setter);
            return block;
        }

        /// <summary>
        /// Switch blocks bind IsChecked to the zone's flag and carry the setter's name.
        /// </summary>
        private static SettingBlock CreateSwitchBlock(string titleKey, string icon, string path, string setter)
        {
            var block = CreateBlock(SettingType.Switch, titleKey, icon);
            block.SetBinding(SettingBlock.IsCheckedProperty, path);
            block.SetValue(SettingBlock.SetterProperty, setter);
            return block;
        }
    }
}
