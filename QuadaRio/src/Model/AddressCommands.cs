/*
 * Runs remote commands on an address. A command key is checked against the address's available
 * commands, and a prompt is chosen by looking up a non-public method with the same name as the
 * key. The resulting parameter is then sent to the cloud. The keys enable_area, enable_area_home
 * and disable_area go through Before_ and After_ hooks: these show a wait indicator, then poll the
 * site until the address reports the expected status or the user dismisses the indicator. Other
 * keys show the indicator, send the command, then refresh and dismiss. One shared field holds the
 * indicator, so only one page is tracked at a time.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json.Linq;
using QuadaRio.API;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.Utils.Extensions;
using QuadaRio.Views.Main;
using QuadaRio.Views.Parts;

namespace QuadaRio.Model
{
  public class AddressCommands : ModelObject, IChangeSignalResponder
  {
    /// <summary>
    /// Null when no wait page is open; clearing it also ends the polling loop in WaitForChange.
    /// </summary>
    private IndicatorPage areaWaitPage;

    public Address Address { get; }

    public AddressCommands(Address address) : base(address.Cloud)
    {
      Address = address;
      // CanExecute goes through HasCommand, so the command is disabled for keys the address does
      // not currently offer.
      ExecuteCommand = new AsyncCommand(async p => await Execute(p as string), p => HasCommand(p as string));
      TrySubscribe(true);
    }

    /// <summary>
    /// Subscribes only when forced, as the constructor does, or after Dispose has set the inherited
    /// disposed flag, so repeated unforced calls do not subscribe again.
    /// </summary>
    public void TrySubscribe(bool force = false)
    {
      if (disposed || force)
      {
        ChangeSignalService.Subscribe(Address, this);
        disposed = false;
      }
    }

    public void OnChangeSignaled(object source, string[] changes)
    {
      ChangeSignalService.QueueChange(this, null);
      // Re-evaluates CanExecute so bound controls re-query HasCommand after the address changes.
      ExecuteCommand.ChangeCanExecute();
    }

    public AsyncCommand ExecuteCommand { get; }

    public bool HasCommand(string key)
    {
      return !string.IsNullOrWhiteSpace(key) && Address.AvailableCommands.ContainsKey(key);
    }

    public async Task Execute(string key)
    {
      if (!HasCommand(key)) return;
      string param = null;
      // The title falls back from the Command_-prefixed translation, to the bare key's
      // translation, to the label from AvailableCommands.
      var title = App.TranslateCode("Command_" + key) ?? App.TranslateCode(key) ?? Address.AvailableCommands[key];
      // A method taking one argument receives the title, as output_high does, while output_high_1
      // takes none.
      var method = this.GetType().GetMethod(key, BindingFlags.Instance | BindingFlags.NonPublic);
      // Without a matching method, a plain OK/Cancel alert is used. A method returning anything
      // other than Task<string> leaves param null.
      if (method == null)
      {
        param = await DefaultPrompt(title);
      }
      else if (method.Invoke(this, method.GetParameters().Length == 1 ? new object[] { title } : null) is Task<string> task)
      {
        param = await task;
      }

      // A null parameter means the prompt was cancelled or rejected, so nothing is sent and no
      // indicator is shown.
      if (param == null) return;
      // Area keys open their indicator through their Before_ hook, which supplies its own
      // translated title.
      if (key == "enable_area" || key == "enable_area_home" || key == "disable_area")
      {
        await InvokeFunction("Before_" + key);
      }
      else
      {
        await ShowAreaIndicator(title);
      }

      // Both keys are sent as command "6" with a fixed parameter. The remap happens after the
      // indicator is shown, so the title still comes from the original key.
      if (key == "install_mode")
      {
        key = "6";
        param = 261.ToString();
      }
      else if (key == "calibration_mode")
      {
        key = "6";
        param = 512.ToString();
      }

      try
      {
        await Cloud.ControlAddress(Address.Site.ID, Address.ID, key, param);
      }
      catch (CloudException e)
      {
        if (e.Code == ErrorCodes.forbidden)
        {
          await App.Current.MainPage.DisplayAlert(
              I18n.error_forbidden, I18n.ErrorControlForbidden, I18n.OK);
        }
        else
        {
          X2Log.TrackError(e);

          var message = e.Message;
          try
          {
            // The message may be JSON with an ErrorMessage field. If it is not JSON or the field
            // is empty, the raw message is shown.
            var msg = JObject.Parse(e.Message)["ErrorMessage"]?.ToObject<string>();
            if (!string.IsNullOrEmpty(msg))
            {
              message = msg;
            }
          }
          catch (Exception)
          {
          }

          await App.Current.MainPage.DisplayAlert(
              I18n.error_server_error, message, I18n.OK);
        }

        // A failed send always refreshes and closes the indicator, including for area keys, whose
        // After_ hook is then skipped.
        await UpdateAndDismissIndicator();
        return;
      }
      
      // Area keys keep the indicator up until the expected status arrives or the user dismisses
      // it; other keys refresh in the background and close it immediately.
      if (key == "enable_area" || key == "enable_area_home" || key == "disable_area")
      {
        await InvokeFunction("After_" + key);
      }
      else
      {
        await UpdateAndDismissIndicator();
      }
    }

    private async Task InvokeFunction(string name)
    {
      if (this.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(this, null) is
            Task task) await task;
    }

    /// <summary>
    /// Returns an empty string on OK and null on Cancel, so Execute either sends an empty parameter
    /// or aborts.
    /// </summary>
    protected async Task<string> DefaultPrompt(string title)
    {
      bool result = await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(title, "", I18n.OK, I18n.Cancel);
      return result ? "" : null;
    }

    /// <summary>
    /// Sends the command with an empty parameter and no prompt.
    /// </summary>
    protected async Task<string> acknowledge()
    {
      return "";
    }

    /// <summary>
    /// Blank or non-numeric input cancels the command, and the value is clamped to 0..300, e.g.
    /// "450" becomes "300" and "-5" becomes "0".
    /// </summary>
    protected async Task<string> output_high(string title)
    {
      var param = await Xamarin.Forms.Application.Current.MainPage.DisplayPromptAsync(
          title,
          I18n.Command_output_high_prompt,
          I18n.OK, I18n.Cancel, I18n.Seconds, maxLength: -1,
          keyboard: Xamarin.Forms.Keyboard.Numeric,
          initialValue: "1");


      if (string.IsNullOrWhiteSpace(param)) return null;
      if (!int.TryParse(param, out var secs)) return null;

      if (secs < 0) secs = 0;
      if (secs > 300) secs = 300;

      return secs.ToString();
    }
    
    protected Task<string> output_high_1()
    {
      return this.output_high(I18n.Command_output_high_1);
    }
    
    protected Task<string> output_high_2()
    {
      return this.output_high(I18n.Command_output_high_2);
    }

    protected async Task Before_enable_area()
    {
      await ShowAreaIndicator(I18n.Command_enable_area);
    }
    
    protected async Task Before_enable_area_home()
    {
      await ShowAreaIndicator(I18n.Command_enable_area_home);
    }

    protected async Task Before_disable_area()
    {
      await ShowAreaIndicator(I18n.Command_disable_area);
    }
    
    /// <summary>
    /// Each After_ hook waits for the status string matching its key.
    /// </summary>
    protected async Task After_enable_area()
    {
      await WaitForChangeOrDismissal("area:enabled");
    }

    protected async Task After_enable_area_home()
    {
      await WaitForChangeOrDismissal("area:enabled_home");
    }

    protected async Task After_disable_area()
    {
      await WaitForChangeOrDismissal("area:disabled");
    }

    protected async Task<string> enable_area()
    {
      return await NotOkSensorsPrompt(I18n.ArmingPrompt);
    }
    
    protected async Task<string> enable_area_home()
    {
      return await NotOkSensorsPrompt(I18n.ArmingHomePrompt);
    }

    /// <summary>
    /// A null dialog result refreshes the address and cancels the command; any other result becomes
    /// the parameter through ToString.
    /// </summary>
    private async Task<string> NotOkSensorsPrompt(string title)
    {
      // Button width scales with the label length, e.g. a 10-character label gives
      // Math.Round(75.0) = 75.
      var rounded = (int)Math.Round(I18n.ArmOverride.Length * 7.5);
      var dialog = new TimedDialog
      {
        Title = title + " ...",
        OkButtonText = I18n.ArmOverride,
        OkButtonWidth = rounded,
        OkButtonColumn = 0,
        CancelButtonColumn = 1,
      };
      var vm = new ViewModels.TimedDialogViewModel(
          App.Current.Context,
          dialog,
          Address.GetNotOkAddresses(),
          60);
      dialog.BindingContext = vm;
      var result = await dialog.ShowDialogAsync();
      vm.Close = true;
      if (result == null)
        Address.Update.Execute();
      return result?.ToString();
    }

    /// <summary>
    /// Closes any indicator already open before showing a new one, so only the newest page is
    /// tracked.
    /// </summary>
    private async Task ShowAreaIndicator(string title)
    {
      if (areaWaitPage != null) await areaWaitPage.Dismiss();
      areaWaitPage = await IndicatorPage.Show(title + " ...");
    }
    private async Task UpdateAndDismissIndicator()
    {
      // The refresh is started without awaiting, so the indicator closes without waiting for the
      // cloud.
      Address.Site.UpdateAddresses.ExecuteAsync().FireAndForget();
      if (areaWaitPage == null)
        return;
      await areaWaitPage.Dismiss();
      areaWaitPage = null;
    }

    /// <summary>
    /// Races user dismissal against status polling. Whichever finishes first, the page is dismissed
    /// and the field cleared, which makes the polling loop stop at its next check. Returns at once
    /// when no indicator is open.
    /// </summary>
    private async Task WaitForChangeOrDismissal(string expected_status)
    {
      if (areaWaitPage == null)
        return;
      var tDismiss = areaWaitPage.WaitDismissal();
      var tChange = WaitForChange(expected_status);
      await Task.WhenAny(tDismiss, tChange);
      await areaWaitPage.Dismiss();
      areaWaitPage = null;
    }

    private async Task WaitForChange(string expected_status)
    {
      // Refreshes at least once, and stops when the address has the expected status, when that
      // status is "test", or when the indicator field has been cleared.
      do
      {
        await Address.Site.UpdateAddresses.ExecuteAsync();
      } while (!Address.HasStatus(expected_status) && expected_status != "test" && areaWaitPage != null);
    }

    public override void Dispose()
    {
      // TrySubscribe can re-register this object after disposal.
      base.Dispose();
      ChangeSignalService.Unsubscribe(Address, this);
    }
  }
}
