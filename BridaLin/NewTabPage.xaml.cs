using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Connectivity;

namespace BridaLin
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewTabPage : ContentPage
    {
        /// <summary>
        /// Number of the next page of films; it is increased on each fetch, so the initial load
        /// and each scroll fetch move one page forward; a failed scroll fetch moves it back, so the
        /// next scroll asks for that page again.
        /// </summary>
        int currentPageIndex = 0;

        bool addingMoreItems = false;

        public NewTabPage()
        {
            InitializeComponent();

            if (CrossConnectivity.Current.IsConnected)
                fetchFilmsIntoTheLayout();
            else
            {
                var retryButton = new Button { Text = "دڵنیا بوونەوە" };
                retryButton.Clicked += RetryButton_Clicked;
                MainLayout.Content = new StackLayout
                {
                    Children =
                    {
                        new Label{ Text = "تکایە دڵنیا بەرەوە لە بوونی خەتی ئینتەرنێت!!" },
                        retryButton
                    },
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                };
            }
        }

        void RetryButton_Clicked(object sender, EventArgs e)
        {
            if (CrossConnectivity.Current.IsConnected)
                fetchFilmsIntoTheLayout();
        }

        /// <summary>
        /// An unopened connection ends the load after the alert, with the loading indicator hidden.
        /// </summary>
        private async void fetchFilmsIntoTheLayout()
        {
            App.showLoading("چاوەڕوان بە");

            var con = db.getConnection();
            await db.TryConnect(con);
            if (con.State is not System.Data.ConnectionState.Open)
            {
                await DisplayAlert("ئاگاداری", "ببورە هەڵەیەک ڕوویدا لە، زووترین کاتدا چارەسەر دەکرێت.", "باشە");
                App.hideLoading();
                return;
            }
            StackLayout layout = new StackLayout();
            var films = await db.getLatestDoblajFilms(con, currentPageIndex++);
            con.Close();

            MainPage.showFilms(films, layout, this);
            App.hideLoading();
            MainLayout.Content = layout;
        }


        private async void MainLayout_Scrolled(object sender, ScrolledEventArgs e)
        {
            // addingMoreItems stops the further Scrolled events that fire during the await from
            // fetching the same page again.
            if (addingMoreItems || MainPage.notReachedEnd(MainLayout)) return;

            addingMoreItems = true;
            var con = db.getConnection();
            await db.TryConnect(con);
            var films = await db.getLatestDoblajFilms(con, currentPageIndex++);
            if (films == null) currentPageIndex--;

            MainPage.showFilms(films, (StackLayout)MainLayout.Content, this);

            addingMoreItems = false;
            con.Close();
        }
    }
}
