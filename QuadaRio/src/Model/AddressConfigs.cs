/*
 * Builds the configuration entries for an address by instantiating templates with its raw and sent
 * config values, keeping only templates whose right the cloud grants. Entries are produced lazily,
 * so each read of CloudEntries, SensorEntries, UserInfoEntries or HasPending reads the address
 * again. The object subscribes to change signals when built and queues its own change when
 * signaled.
 */
using System.Collections.Generic;
using System.Linq;
using QuadaRio.Utils;
using Xamarin.Forms;

namespace QuadaRio.Model
{
  public class AddressConfigs : ModelObject, IChangeSignalResponder
  {
    public Address Address { get; }
    public AddressConfigs(Address address) : base(address.Cloud)
    {
      Address = address;
      TrySubscribe(true);
    }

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
    }

    /// <summary>
    /// True when any sensor entry has a non-null PendingValue; each call enumerates SensorEntries
    /// again.
    /// </summary>
    public bool HasPending => SensorEntries.Any(e => e.PendingValue != null);

    private IEnumerable<ConfigEntry> YieldEntries(IEnumerable<ConfigEntry> templates)
    {
      foreach (var template in templates)
      {
        if (!Cloud.HasRight(template.Right)) continue;

        var value = Address.GetRawConfig(template.Key);
        var pending = Address.GetRawSentConfig(template.Key);

        // The name entry always takes Address.Name instead of the raw config. Every other key is
        // skipped when the address type's numeric value is below -1.
        if (template.Key == "name")
        {
          value = Address.Name;
        }
        else if ((int)Address.Type < -1)
        {
          continue;
        }

        var current = template.Instantiate(Address, value, pending);

        // Only yield the options that have values
        if (current.CurrentValue != null)
        {
          yield return current;
        }
      }
    }

    public IEnumerable<ConfigEntry> CloudEntries => YieldEntries(ConfigTemplates.CloudConfigs);
    public IEnumerable<ConfigEntry> SensorEntries => YieldEntries(ConfigTemplates.SensorConfigs);

    private IEnumerable<ConfigEntry> YieldUserInfoEntries()
    {
      // Options are always displayed for user info but not always filled in

      foreach (var template in ConfigTemplates.UserInfo)
      {
        if (!Cloud.HasRight(template.Right)) continue;

        // A missing or null value becomes an empty string, and no pending value is passed.
        Address.UserInfo.TryGetValue(template.Key, out var value);
        if (value == null) value = "";
        yield return template.Instantiate(Address, value, null);
      }
    }

    public IEnumerable<ConfigEntry> UserInfoEntries => YieldUserInfoEntries();

    public override void Dispose()
    {
      base.Dispose();
      ChangeSignalService.Unsubscribe(Address, this);
    }
  }
}
