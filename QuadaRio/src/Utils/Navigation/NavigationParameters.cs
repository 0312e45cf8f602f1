using System;
using System.Collections.Generic;

namespace QuadaRio.Utils.Navigation
{
    /// <summary>
    /// A parameter bag. Keys starting with "__" carry the navigation settings.
    /// </summary>
    public class NavigationParameters : Dictionary<string, object>
    {
        public NavigationMode GetNavigationMode()
        {
            return GetValue<NavigationMode>("__NavigationMode");
        }

        public bool ModalNavigation()
        {
            // Reads the key exactly as spelled here, so writers must use the same string.
            return GetValue<bool>("__ModelNavigation");
        }

        public bool NavToRoot()
        {
            return GetValue<bool>("__ToRoot");
        }

        /// <summary>
        /// Gets the value for the specified known parameter as the specfied type
        /// </summary>
        /// <param name="key">The key of the parameter that you are looking to access, use an exported constant</param>
        public T GetValue<T>(string key)
        {
            // A missing key gives default(T). A key that is present but cannot be converted throws
            // InvalidCastException.
            return (T)GetValue(key, typeof(T));
        }

        private object GetValue(string key, Type type)
        {
            if (ContainsKey(key))
            {
                if (TryGetValueInternal(key, type, out var internalType, out var val))
                {
                    return val;
                }

                throw new InvalidCastException("Unable to convert the valid of Type " + internalType.FullName + " to " + type.FullName + " for the key " + key);
            }

            // if it's not present,  and it's a struct, return the default
            if (!type.IsValueType)
            {
                // A missing key gives null for reference types and a new default instance for
                // value types.
                return null;
            }

            return Activator.CreateInstance(type);
        }

        private bool TryGetValueInternal(string key, Type type, out Type internalType, out object val)
        {
            // Sets the out value to the type's default first so it is always assigned, even when
            // conversion fails.
            val = type.IsValueType ? Activator.CreateInstance(type) : null;
            internalType = type;
            var valid = false;

            if (TryGetValue(key, out var value))
            {
                if (value == null)
                {
                    return true;
                }

                // Checks run in this order: exact type, assignable type, enum from a name or an
                // integer string, then IConvertible.
                internalType = value.GetType();

                // We support convert the value to the type it asked for
                if (internalType == type)
                {
                    // The type matches, so all is good.
                    valid = true;
                    val = value;
                }
                else if (type.IsAssignableFrom(internalType))
                {
                    // The type we have inherits from the expected type, so also good.
                    valid = true;
                    val = value;
                }
                else if (type.IsEnum)
                {
                    // The type being requested is an enum value, and our internal value is stored as a string
                    var valString = value.ToString();

                    // It's the name of an enum
                    if (Enum.IsDefined(type, valString))
                    {
                        valid = true;
                        // Enum.IsDefined matches names case-sensitively.
                        val = Enum.Parse(type, valString);
                    }
                    else
                    {
                        // maybe it's an int
                        if (int.TryParse(valString, out var intVal))
                        {
                            valid = true;
                            // Enum.ToObject accepts any integer, even one that is not a defined
                            // member.
                            val = Enum.ToObject(type, intVal);
                        }
                    }
                }

                // At this point it's not a value we have stored and it isn't an enum, so just see if it's convertable
                if (!valid && type.GetInterface("System.IConvertible") != null)
                {
                    valid = true;
                    // Failures here, such as "abc" converted to int, throw from Convert.ChangeType
                    // instead of making this method return false.
                    val = Convert.ChangeType(value, type);
                }
            }

            return valid;
        }
    }
}
