/*
 * Application entry for a Xamarin.Forms app. The constructor wraps the main page in a navigation
 * stack. When online, OnStart checks the store version; if it is outdated, it shows an alert,
 * opens the store listing and asks a platform service to close the app. It then requests storage
 * permission and logs the outcome. Sleep and resume are broadcast through MessagingCenter, and
 * static helpers forward loading and toast calls to platform services resolved through
 * DependencyService.
 */
using System;
using Plugin.Connectivity;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Plugin.LatestVersion;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Diagnostics;

namespace BridaLin
{
    public partial class App : Application
    {
        protected async override void OnStart()
        {
            // The version check needs a network, so when offline it is skipped and only the
            // permission request runs.
            if(CrossConnectivity.Current.IsConnected)
            {
                bool isLatest = await CrossLatestVersion.Current.IsUsingLatestVersion();
                if(!isLatest)
                {
                    await MainPage.DisplayAlert("نوێکردنەوە", "وەشانی نوێ بەردەستە تکایە نوێترین وەشانی ئەپەکە بەکاربهێنە بۆ ئەوەی بتوانین کێشەکانتان بۆ چارە بکەین و تایبەتمەندی زیاتر و جوانترتان بۆ ئامادە بکەین ", "باشە");
                    await CrossLatestVersion.Current.OpenAppInStore();
                    ICloseApplication closer = DependencyService.Get<ICloseApplication>();
                    // If no close service is registered, nothing happens here and startup
                    // continues to the permission request.
                    closer?.closeApplication();
                }
            }

            var results = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Storage);

            // Only Storage was requested, so that key is read from the returned dictionary.
            PermissionStatus result = results[Permission.Storage];

            if (result == PermissionStatus.Granted)
            {
                Debug.Write("[Info] : Storage permission granted.");
            }
            else if (result != PermissionStatus.Unknown)
            {
                // Reached for statuses other than Granted and Unknown; an Unknown status logs
                // nothing.
                Debug.Write("[Error] : Permission declined.");
            }
        }

        protected override void OnSleep()
        {
            MessagingCenter.Send(this, "Slept");
        }

        protected override void OnResume()
        {
            MessagingCenter.Send(this, "Awake");
        }

        public static void showLoading(String title = "چاوەڕوان بە")
        {
            DependencyService.Get<IProgressInterface>().Show(title);
        }

        public static void hideLoading()
        {
            DependencyService.Get<IProgressInterface>().Hide();
        }

        public static void showMessage(String message,bool isLong)
        {
            // A false isLong selects the short alert and true the long one.
            if(!isLong)
                DependencyService.Get<IMessage>().ShortAlert(message);
            else
                DependencyService.Get<IMessage>().LongAlert(message);
        }

        public App()
        {
            InitializeComponent();
            DependencyService.Register<IProgressInterface>();
            DependencyService.Get<IMessage>();
            // The navigation wrapper lets later pages be pushed on top of MainPage.
            MainPage = new NavigationPage(new MainPage());
        }
    }
}
