// Stand-in for Plugin.Permissions (not served here): the device answers a permission request with
// the status it was set to, Granted unless a test or the host says otherwise.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission { Storage }

    public enum PermissionStatus { Denied, Granted, Unknown }
}

namespace Plugin.Permissions
{
    public class Permissions
    {
        public PermissionStatus Answer { get; set; } = PermissionStatus.Granted;

        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions) =>
            Task.FromResult(permissions.ToDictionary(p => p, p => Answer));
    }

    public static class CrossPermissions
    {
        public static Permissions Current { get; } = new Permissions();
    }
}
