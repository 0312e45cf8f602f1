/*
 * Defines JSON-mapped output settings for a zone. A ZoneOutput targets either a single address or
 * a multicast group and carries two Output slots, each holding a time and a list of trigger
 * strings. Only members marked JsonProperty are serialized, so the resolved Address object is left
 * out and StringAddress carries the address instead. FilterOptionStrings pairs trigger strings
 * such as alarm:fire or *:* with translation keys.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace QuadaRio.Model
{
  [JsonObject(MemberSerialization.OptIn)]
  public class Output : ModelObject
  {
    [JsonProperty("time")]
    public int Time { get; set; }
    [JsonProperty("triggers")]
    public List<string> Triggers { get; set; } = new List<string>();
    /// <summary>
    /// Constructed with a null cloud, like both output types here.
    /// </summary>
    public Output() : base(null) {}
  }

  [JsonObject(MemberSerialization.OptIn)]
  public class ZoneOutput : ModelObject
  {
    /// <summary>
    /// Serialized as the enum name through StringEnumConverter, with the true argument selecting
    /// camelCase text; the value stays Invalid when the JSON has no type.
    /// </summary>
    [JsonProperty("type")]
    [JsonConverter(typeof(StringEnumConverter), true)]
    public OutputType Type { get; set; } = OutputType.Invalid;
    [JsonProperty("address")]
    public string StringAddress { get; set; } = "";
    /// <summary>
    /// Not serialized; Zone fills it by resolving StringAddress against the site.
    /// </summary>
    public Address Address { get; set; }
    [JsonProperty("group")]
    public int Group { get; set; }
    [JsonProperty("output_1")]
    public Output Output1 { get; set; }
    [JsonProperty("output_2")]
    public Output Output2 { get; set; }

    public static readonly (string, string)[] FilterOptionStrings = new[]
    {
      ("*:*", "status_all"),
      ("alarm:*", "status_all_alarms"),
      ("fault:*", "status_all_faults"),
      ("alarm:fire", "status_alarm_fire"),
      ("alarm:test", "status_alarm_test"),
      ("alarm:burglary", "status_alarm_burglary"),
      ("alarm:assault", "status_alarm_assault"),
      ("alarm:operational", "status_alarm_operational"),
      ("alarm:water", "status_alarm_water"),
      ("alarm:waterlevel", "status_alarm_waterlevel"),
      ("alarm:temperature", "status_alarm_temperature"),
      ("alarm:humidity", "status_alarm_humidity"),
      ("alarm:tamper", "status_alarm_tamper"),
      ("alarm:vibration", "status_alarm_vibration"),
      ("alarm:door_open_too_long", "status_alarm_door_open_too_long"),
      ("alarm:door_forced", "status_alarm_door_forced"),
      ("alarm:pressure", "status_alarm_pressure"),
      ("alarm:motion", "status_alarm_motion"),
      ("alarm:rms_vel_prewarning", "status_alarm_rms_vel_prewarning"),
      ("alarm:rms_vel_warning", "status_alarm_rms_vel_warning"),
      ("alarm:rms_vel_alarm", "status_alarm_rms_vel_alarm"),
      ("alarm:rms_acc_prewarning", "status_alarm_rms_acc_prewarning"),
      ("alarm:rms_acc_warning", "status_alarm_rms_acc_warning"),
      ("alarm:rms_acc_alarm", "status_alarm_rms_acc_alarm"),
      ("alarm:peak_acc_prewarning", "status_alarm_peak_acc_prewarning"),
      ("alarm:peak_acc_warning", "status_alarm_peak_acc_warning"),
      ("alarm:peak_acc_alarm", "status_alarm_peak_acc_alarm"),
      ("fault:power", "status_fault_power"),
      ("fault:battery", "status_fault_battery"),
      ("fault:fire", "status_fault_fire"),
      ("fault:burglary", "status_fault_burglary"),
      ("fault:assault", "status_fault_assault"),
      ("fault:operational", "status_fault_operational"),
      ("fault:water", "status_fault_water"),
      ("fault:temperature", "status_fault_temperature"),
      ("fault:tamper", "status_fault_tamper"),
      ("fault:ip", "status_fault_ip"),
      ("fault:gprs", "status_fault_gprs"),
      ("fault:comerr", "status_fault_comerr")
    };

    public ZoneOutput() : base(null) { }
    /// <summary>
    /// Builds a single-address output from legacy settings: output 1 fires on eight alarm kinds,
    /// output 2 has no triggers, and both use outputTime. address must not be null because its ID
    /// is read.
    /// </summary>
    public ZoneOutput(Address address, int outputTime) : base(null)
    {
      Type = OutputType.Single;
      Address = address;
      StringAddress = address.ID;
      // Triggers = { ... } adds to the list created by the property initializer rather than
      // replacing it.
      Output1 = new Output
      {
        Triggers =
        {
          "alarm:fire", "alarm:burglary", "alarm:assault", "alarm:operational", 
          "alarm:water", "alarm:vibration", "alarm:door_open_too_long", "alarm:door_forced"
        },
        Time = outputTime
      };
      Output2 = new Output
      {
        Time =  outputTime
      };
    }
    /// <summary>
    /// Same trigger and time defaults as the address constructor, but targets a multicast group and
    /// leaves Address null.
    /// </summary>
    public ZoneOutput(int group, int outputTime) : base(null)
    {
      Type = OutputType.Group;
      Group = group;
      Output1 = new Output
      {
        Triggers =
        {
          "alarm:fire", "alarm:burglary", "alarm:assault", "alarm:operational", 
          "alarm:water", "alarm:vibration", "alarm:door_open_too_long", "alarm:door_forced"
        },
        Time = outputTime
      };
      Output2 = new Output
      {
        Time =  outputTime
      };
    }

    /// <summary>
    /// Trigger lists are copied so editing the copy leaves the source unchanged, while Address is
    /// shared. o.Output1 and o.Output2 must be non-null.
    /// </summary>
    public ZoneOutput(ZoneOutput o) : base(null)
    {
      Type = o.Type;
      Address = o.Address;
      StringAddress = o.StringAddress;
      Group = o.Group;
      Output1 = new Output
      {
        Triggers = new System.Collections.Generic.List<string>(o.Output1.Triggers),
        Time = o.Output1.Time
      };
      Output2 = new Output
      {
        Triggers = new System.Collections.Generic.List<string>(o.Output2.Triggers),
        Time = o.Output2.Time
      };
    }
  }
}
