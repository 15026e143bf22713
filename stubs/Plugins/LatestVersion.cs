// Stand-in for Xam.Plugin.LatestVersion (not served here), an app-store client: it compares the
// running app's version with the store's latest one. Only a test's own call sets StoreVersion; by
// default it is the running version, so the app is up to date. Opening the store is printed.
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Plugin.LatestVersion
{
    public class LatestVersion
    {
        public Version InstalledVersion => Application.Current.GetType().Assembly.GetName().Version;

        public Version StoreVersion { get; set; }

        public Task<bool> IsUsingLatestVersion() =>
            Task.FromResult(InstalledVersion >= (StoreVersion ?? InstalledVersion));

        public Task OpenAppInStore()
        {
            Console.WriteLine($"[store] opened at version {StoreVersion ?? InstalledVersion}");
            return Task.CompletedTask;
        }
    }

    public static class CrossLatestVersion
    {
        public static LatestVersion Current { get; } = new LatestVersion();
    }
}
