/*
 * Describes one configuration setting as a template (key, icon, kind, access right, default) and,
 * through Instantiate, makes per-address copies that hold that address's current and pending
 * values. Server values go through Kind.ServerToInternal on the way in, and the display and server
 * properties convert the stored internal values back through the same Kind. The value setters
 * raise no change notifications, so callers that change values call Invalidate to refresh
 * bindings.
 */
using QuadaRio.API;
using QuadaRio.Resources;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Forms;

namespace QuadaRio.Model
{
    public class ConfigEntry : BindableObject
    {
        public Address Address { get; set; }

        public string Key { get; }

        public string Icon { get; set; }

        public IConfigKind Kind { get; }

        public API.Right Right { get; }

        public bool HardwareConfig { get; }

        public LocalizedString Name { get; }

        public object DefaultValue { get; }

        public System.Func<Address, bool> DefaultPredicate { get; }


        /// <summary>
        /// Holds the internal form produced by Kind.ServerToInternal, or a default from
        /// Instantiate; null means the address has no value.
        /// </summary>
        public object CurrentValue { get; set; }

        public object PendingValue { get; set; }

        public string CurrentDisplayValue
        {
            get
            {
                if (CurrentValue != null)
                    return this.Kind.InternalToDisplay(CurrentValue);
                else
                    return "";
            }
        }

        public string PendingDisplayValue
        {
            get
            {
                if (PendingValue != null)
                    return this.Kind.InternalToDisplay(PendingValue);
                else
                    return "";
            }
        }

        public object CurrentServerValue
        {
            get
            {
                if (CurrentValue != null)
                    return this.Kind.InternalToServer(CurrentValue);
                else
                    return null;
            }
        }

        public object PendingServerValue
        {
            get
            {
                if (PendingValue != null)
                    return this.Kind.InternalToServer(PendingValue);
                else
                    return null;
            }
        }

        public bool HasPending
        {
            get
            {
                // A pending value equal to the current one (by object Equals, so boxed 5.0 equals
                // boxed 5.0) is not reported as pending.
                return PendingValue != null && !Equals(PendingValue, CurrentValue);
            }
        }

        public ConfigEntry(bool hw, API.Right right, string key, string icon, IConfigKind kind, LocalizedString name = null, object defaultValue = null, System.Func<Address, bool> defaultPredicate = null)
        {
            Key = key;
            Icon = icon;
            Kind = kind;
            Right = right;
            HardwareConfig = hw;
            // Without an explicit name, Key is translated lazily and the key itself is the
            // fallback text.
            Name = name ?? new LocalizedString(() => App.TranslateCode(Key, Key));
            DefaultValue = defaultValue;
            DefaultPredicate = defaultPredicate;

            CurrentValue = PendingValue = null;
        }

        public ConfigEntry Instantiate(Address address, object current, object pending)
        {
            // Null server values skip conversion, so a Kind is never asked to convert null here.
            var curr_value = current == null ? null : this.Kind.ServerToInternal(current);
            var pending_value = pending == null ? null : this.Kind.ServerToInternal(pending);

            // The default only fills a missing current value, never a pending one; a null
            // predicate applies the default to every address, e.g. current null with DefaultValue
            // 20 and no predicate gives CurrentValue 20.
            if (curr_value == null && this.DefaultValue != null)
            {
                if (this.DefaultPredicate?.Invoke(address) ?? true)
                {
                    curr_value = this.DefaultValue;
                }
            }

            // The constructor resets both values to null, so the initializer must set Address and
            // the values after it runs.
            return new ConfigEntry(this.HardwareConfig, this.Right, this.Key, this.Icon, this.Kind, this.Name, DefaultValue, DefaultPredicate)
            {
                Address = address,
                CurrentValue = curr_value,
                PendingValue = pending_value,
            };
        }

        public void Invalidate()
        {
            // A null property name tells bindings that every property changed, including the
            // computed display and server values.
            this.OnPropertyChanged(null);
        }
    }
}
