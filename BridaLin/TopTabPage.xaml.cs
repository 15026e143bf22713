/*
 * Loads dramas from the database in pages into a scroll view. The first page is fetched when the
 * page is built, or from a retry button if it was offline then. Later pages are appended from the
 * scroll handler once MainPage.notReachedEnd returns false. Both paths share currentPageIndex, and
 * addingMoreItems keeps scroll loads from overlapping.
 */
using System;
using MySql.Data.MySqlClient;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace BridaLin
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TopTabPage : ContentPage
    {
        /// <summary>
        /// Next page number to request; each fetch posts-increments it, so requests go 0, 1, 2 and
        /// so on.
        /// </summary>
        int currentPageIndex = 0;
        bool addingMoreItems = false;
        public TopTabPage()
        {
            InitializeComponent();
            if(Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
               fetchFilmsIntoTheLayout();
            else
            {
                var retryButton = new Button { Text = "دڵنیا بوونەوە" };
                retryButton.Clicked += RetryButton_Clicked;
                MainLayout.Content = new StackLayout { HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, Children = { new Label { Text = "تکایە دڵنیا بەرەوە لە بوونی خەتی ئینتەرنێت!!"}, retryButton } };
            }
        }

        /// <summary>
        /// Does nothing while still offline, so the user can tap again later.
        /// </summary>
        void RetryButton_Clicked(object sender, EventArgs e)
        {
            if (Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
                fetchFilmsIntoTheLayout();
        }

        async void fetchFilmsIntoTheLayout()
        {
            App.showLoading("چاوەڕوان بە");
            var con = db.getConnection();
            await db.TryConnect(con);
            // An unopened connection ends the load with an alert, hiding the loading indicator.
            if (con.State != System.Data.ConnectionState.Open)
            {
                await DisplayAlert("ئاگاداری", "ببورە هەڵەیەک ڕوویدا لە، زووترین کاتدا چارەسەر دەکرێت.", "باشە");
                App.hideLoading();
                return;
            }
            var layout = new StackLayout();
            // Requests page 0 on the first load and leaves the index at 1 for the first scroll
            // load.
            var dramas = await db.getLatestDramas(con, currentPageIndex++);
            con.Close();
            MainPage.showDramas(dramas, layout, this);
            App.hideLoading();
            // The new layout replaces the offline message or old content only after it is filled.
            MainLayout.Content = layout;
        }
        private async void MainLayout_Scrolled(object sender, ScrolledEventArgs e)
        {
            // The Scrolled event fires repeatedly, so a load already in progress stops further
            // ones.
            if (addingMoreItems || MainPage.notReachedEnd(MainLayout))
                return;
            addingMoreItems = true;
            var con = db.getConnection();
            await db.TryConnect(con);
            var dramas = await db.getLatestDramas(con, currentPageIndex++);
            // A null result rolls the index back, so the same page is asked for again: page 3 is
            // requested, the index goes to 4, then back to 3.
            if (dramas == null) currentPageIndex--;
            MainPage.showDramas(dramas, (StackLayout)MainLayout.Content, this);
            addingMoreItems = false;
            con.Close();
        }
    }
}
