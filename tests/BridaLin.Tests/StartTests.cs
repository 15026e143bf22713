/*
 * Checks app start-up: the tab layout and default tab, the store version check, the storage
 * permission request, the default-tab setting and the about alert. Each test changes fakes or
 * preferences before Start, then checks the log, the shown alerts and the host's Closed flag.
 */
using System;
using System.Linq;
using Plugin.Connectivity;
using Plugin.LatestVersion;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace BridaLin.Tests
{
    public class StartTests : AppTest
    {
        [Fact]
        public void StartsOnTheDubbedTabAndAsksForStorage()
        {
            Start();
            var navigation = Assert.IsType<NavigationPage>(App.MainPage);
            Assert.Equal(new[] { "DownloadTabPage", "TopTabPage", "SubtitlePage", "NewTabPage" },
                Tabs.Children.Select(p => p.GetType().Name));
            Assert.IsType<NewTabPage>(Tabs.CurrentPage);
            // The permission result is written to the log, so the test polls the log text.
            WaitFor(() => Log.ToString().Contains("[Info] : Storage permission granted."));
            Assert.DoesNotContain(Shown(), s => s.StartsWith("[alert]"));
            Assert.False(Host.Host.Current.Closed);
        }

        [Fact]
        public void OutdatedVersionAlertsOpensTheStoreAndCloses()
        {
            // A store version of 99.0 is newer than the app's, which triggers the update path.
            CrossLatestVersion.Current.StoreVersion = new Version(99, 0);
            Start();
            // An outdated app shows a single alert and then closes itself.
            WaitFor(() => Host.Host.Current.Closed);
            Assert.StartsWith("[alert] نوێکردنەوە", Shown().Single(s => s.StartsWith("[alert]")));
            // The permission request still runs after the app closes.
            WaitFor(() => Log.ToString().Contains("Storage permission granted"));
        }

        [Fact]
        public void OfflineSkipsTheVersionCheckAndStillAsks()
        {
            // Offline, the check against store version 99.0 is skipped, so the app neither alerts
            // nor closes.
            CrossLatestVersion.Current.StoreVersion = new Version(99, 0);
            CrossConnectivity.Current.IsConnected = false;
            // A denied permission is logged as an error, not shown as an alert.
            CrossPermissions.Current.Answer = PermissionStatus.Denied;
            Start();
            WaitFor(() => Log.ToString().Contains("[Error] : Permission declined."));
            Assert.False(Host.Host.Current.Closed);
            Assert.DoesNotContain(Shown(), s => s.StartsWith("[alert]"));
        }

        [Fact]
        public void SettingsChoiceOpensThatTabAtTheNextStart()
        {
            Start();
            TapToolbar("MenuItemSettings");
            var settings = Assert.IsType<SettingsPage>(App.MainPage.Navigation.NavigationStack.Last());
            settings.FindByName<Picker>("defaultTypePicker").SelectedIndex = 2;
            // Choosing an item saves its index at once under DEFAULT_TYPE, with no save step.
            Assert.Equal(2, Preferences.Get(SettingsPage.DEFAULT_TYPE, 0));
            Start();
            // Index 2 selects TopTabPage, even though TopTabPage is the second of the four tabs.
            Assert.IsType<TopTabPage>(Tabs.CurrentPage);
        }

        [Fact]
        public void AboutShowsTheAboutAlert()
        {
            Start();
            TapToolbar("MenuItemInfo");
            Assert.Contains(Shown(), s => s.StartsWith("[alert] دەربارەی"));
        }
    }
}
