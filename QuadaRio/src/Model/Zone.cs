/*
 * Wraps a zone Address, copying its configuration into typed properties and recomputing them
 * whenever the Address raises PropertyChanged. Outputs merges the structured zone_config_outputs
 * list with older settings: a single output address, an address array and a multicast group. Each
 * of these older settings becomes a ZoneOutput using zone_config_alarm_output_time_1.
 * UpdateAddresses is called separately to link site addresses whose zone id matches and to unlink
 * stale ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Forms;

using QuadaRio.API;
using QuadaRio.Resources;

namespace QuadaRio.Model
{
  public class Zone : ModelObject
  {
    public Address Address { get; }
    public IReadOnlyList<Address> Addresses { get; private set; } = new Address[0];
    public string ID => Address.ID;
    public string Name => Address.Name;
    /// <summary>
    /// Takes the integer after the last dot of ID, so "3.12" gives 12; int.Parse throws if that
    /// part is not numeric.
    /// </summary>
    public int AreaID => int.Parse(ID.Split('.').Last());
    public int ArmDelay { get; private set; }
    public int AlarmDelay { get; private set; }
    public bool EnableDelay { get; private set; }
    public bool EnableRdAck { get; private set; }
    public bool EnableAutoRestore { get; private set; }
    public bool OldOutputAddress { get; private set; }
    public bool OldAlarmOutputs { get; private set; }
    public bool OldOutputTime { get; private set; }
    public bool OldMulticastGroup { get; private set; }
    public List<ZoneOutput> Outputs { get; private set; }
    public int OutputCount => Outputs.Count;
    /// <summary>
    /// None when there are no outputs, the count when there is more than one, otherwise the single
    /// output's address name or the multicast label with its group number.
    /// </summary>
    public string OutputsCountText
    {
      get
      {
        var first_output = Outputs.FirstOrDefault();
        if (first_output == null) return I18n.None;
        if (OutputCount > 1) return OutputCount.ToString();
        if (first_output.Type == OutputType.Single)
          return first_output.Address.Name;
        return $"{I18n.ZoneOutputMulticast} - {first_output.Group}";
      }
    }
    public int ArcID { get; private set; }
    public string ArcUsername { get; private set; }
    public string ArcPassword { get; private set; }
    public string ArcAreaID { get; private set; }
    public bool TempVerification { get; private set; }
    public bool TwoAlarmVerification { get; private set; }
    public bool DashboardVisible { get; private set; }
    public bool DisableOnAck { get; private set; }

    /// <summary>
    /// Addresses that report full status, excluding X2_NanoMotion devices.
    /// </summary>
    public IReadOnlyList<Address> NotOkAddresses => Addresses.Where(address => address.HasFullStatus && address.Type != DeviceType.X2_NanoMotion).ToList();
    public LocalizedString AddressesText { get; }
    public LocalizedString OutputsText { get; }

    /// <summary>
    /// Subscribes before computing values so later config changes on the Address rerun
    /// UpdateValues.
    /// </summary>
    public Zone(Address address) : base(address.Cloud)
    {
      Address = address;
      Address.PropertyChanged += AddressChanged;
      UpdateValues();
      // The lambdas read Addresses and Outputs each time the text is evaluated, so the strings
      // follow later updates.
      AddressesText = new LocalizedString(() => $"{I18n.Detectors}: {Addresses.Count}");

      OutputsText = new LocalizedString(() => $"{I18n.AlarmOutputs}: {OutputsCountText}");
    }

    private void AddressChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      UpdateValues();
    }

    private void UpdateValues()
    {
      ArmDelay = Address.GetConfigOrDefault<int>("zone_config_arm_delay_time");
      AlarmDelay = Address.GetConfigOrDefault<int>("zone_config_alarm_delay_time");
      EnableDelay = Address.GetConfigOrDefault<bool>("zone_config_alarm_output_delayed");
      EnableRdAck = Address.GetConfigOrDefault<bool>("zone_config_rd_ack");
      EnableAutoRestore = Address.GetConfigOrDefault<bool>("zone_config_auto_restore", false);

      // Outputs
      Outputs = Address.TryGetArrayConfig("zone_config_outputs", out List<ZoneOutput> outputs) ?
        outputs.Select(o => {
          // Single outputs resolve their address string against the site; those that fail to
          // resolve are dropped by the Where below, while Group outputs are kept regardless.
          // Select changes the deserialized objects in place.
          if (o.Type == OutputType.Single) o.Address = Address.Site.FindAddress(o.StringAddress);
          return o;
        })
          .Where(o => o.Type == OutputType.Group || (o.Type == OutputType.Single && o.Address != null))
          .ToList() :
        new List<ZoneOutput>();

      // Old outputs
      var output_address = Address.TryGetConfig<string>("zone_config_alarm_output_address", out var addr_str) ? Address.Site.FindAddress(addr_str) : null;
      // Address strings that the site cannot resolve are dropped.
      var output_addresses = Address.TryGetArrayConfig("zone_config_alarm_outputs", out List<string> array) ? array.Select(s => Address.Site.FindAddress(s)).Where(a => a != null).ToList() : new List<Address>();
      var output_time_1 = Address.GetConfigOrDefault<int>("zone_config_alarm_output_time_1");
      var multicast_group = Address.GetConfigOrDefault<string>("zone_config_multicast_group");

      // These flags record which legacy settings exist. OldMulticastGroup is true even for a blank
      // string, although only a non-blank group becomes an output, and int.Parse throws if that
      // group is not numeric.
      OldOutputAddress = output_address != null;
      OldAlarmOutputs = output_addresses.Count > 0;
      OldOutputTime = output_time_1 > 0;
      OldMulticastGroup = multicast_group != null;

      // Add multicast group as an output, if it exists
      if(!string.IsNullOrWhiteSpace(multicast_group))
        Outputs.Add(new ZoneOutput(int.Parse(multicast_group), output_time_1));
      // Add any old outputs
      foreach (var i in (output_address != null ? output_addresses.Append(output_address) : output_addresses).Select(a => new ZoneOutput(a, output_time_1)))
        Outputs.Add(i);

      // Arc Info
      ArcID = Address.GetConfigOrDefault<int>("zone_config_arc_name");
      ArcUsername = Address.GetConfigOrDefault<string>("zone_config_arc_username", "");
      ArcPassword = Address.GetConfigOrDefault<string>("zone_config_arc_password", "");
      ArcAreaID = Address.GetConfigOrDefault<string>("zone_config_arc_area", "");
      TempVerification = Address.GetConfigOrDefault<bool>("zone_config_fire_temp_verification");
      TwoAlarmVerification = Address.GetConfigOrDefault<bool>("zone_config_two_alarm_verification");
      // Dashboard visibility and disable-on-ack default to true when unset, unlike the other
      // booleans here.
      DashboardVisible = Address.GetConfigOrDefault<bool>("zone_config_dashboard_visible", true);
      DisableOnAck = Address.GetConfigOrDefault<bool>("zone_config_disable_on_ack", true);
      OnPropertyChanged(null);
    }

    /// <summary>
    /// Assigns this zone to each site address whose _zoneID equals this zone's ID, then clears Zone
    /// on addresses that still point here but no longer match. It reads Address.Site.Addresses, so
    /// it gives correct links only once those addresses are loaded.
    /// </summary>
    internal void UpdateAddresses()
    {
      Addresses = Address.Site.Addresses
        .Where(addr => addr._zoneID == Address.ID)
        .ToArray();
      foreach(var addr in Addresses)
        addr.Zone = this;
      foreach (var addr in Address.Site.Addresses)
      {
        if(addr.Zone == this && !Addresses.Contains(addr))
          addr.Zone = null;
      }
      OnPropertyChanged("Addresses");
    }
  }
}
