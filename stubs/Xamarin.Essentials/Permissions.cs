// Stand-in for Xamarin.Essentials.Permissions (Android build). The user answers every request
// with "allow"; a permission counts as granted from then on, for the rest of the run.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum PermissionStatus
    {
        Denied,
        Granted
    }

    public static class Permissions
    {
        static readonly HashSet<Type> granted = new HashSet<Type>();

        public abstract class BasePermission
        {
            public abstract Task<PermissionStatus> CheckStatusAsync();

            public abstract Task<PermissionStatus> RequestAsync();

            public abstract bool ShouldShowRationale();
        }

        public class BasePlatformPermission : BasePermission
        {
            public override Task<PermissionStatus> CheckStatusAsync()
            {
                lock (granted)
                    return Task.FromResult(granted.Contains(GetType()) ? PermissionStatus.Granted : PermissionStatus.Denied);
            }

            public override Task<PermissionStatus> RequestAsync()
            {
                lock (granted)
                    granted.Add(GetType());
                return Task.FromResult(PermissionStatus.Granted);
            }

            // Android asks for an explanation only after the user once said no, which never happens here.
            public override bool ShouldShowRationale() => false;
        }

        public class Camera : BasePlatformPermission
        {
        }

        public class LocationWhenInUse : BasePlatformPermission
        {
        }

        public class NetworkState : BasePlatformPermission
        {
        }
    }
}
