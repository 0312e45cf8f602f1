// Stand-in for Xamarin.CommunityToolkit.Behaviors.ValidationFlags: when a validation runs.
using System;

namespace Xamarin.CommunityToolkit.Behaviors
{
    [Flags]
    public enum ValidationFlags
    {
        None = 0,
        ValidateOnValueChanging = 1
    }
}
