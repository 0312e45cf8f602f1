/*
 * Describes a display row with a key, name, icon, raw and string value and optional timestamp,
 * plus up to two actions. Each action counts as present only when both its icon is non-blank and
 * its command is set.
 */
using System;
namespace QuadaRio.Model
{
  public class ValueEntry
  {
    public string Key { get; set; }
    public string Name { get; set; }
    public string Icon { get; set; }
    public object Value { get; set; }
    public string StringValue { get; set; }
    public DateTime? Timestamp { get; set; }
    public string ActionIcon { get; set; }
    public Utils.AsyncCommand ActionCommand { get; set; }
    public bool HasAction => !string.IsNullOrWhiteSpace(ActionIcon) && ActionCommand != null;
    public string SecondaryActionIcon { get; set; }
    public Utils.AsyncCommand SecondaryActionCommand { get; set; }
    public bool HasSecondaryAction => !string.IsNullOrWhiteSpace(SecondaryActionIcon) && SecondaryActionCommand != null;

    public ValueEntry() { }
    public ValueEntry(string key, string string_value, string icon, string name = null, object value = null, DateTime? timestamp = null)
    {
      Key = key;
      // Without an explicit name, the key is passed to App.TranslateCode to produce one.
      Name = name ?? App.TranslateCode(key);
      Icon = icon;
      Value = value;
      StringValue = string_value;
      Timestamp = timestamp;
    }
  }
}
