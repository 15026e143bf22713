/*
 * Shows a scrolling list of subtitled films loaded page by page from the database. The constructor
 * loads the first batch when the device is online and otherwise shows a prompt with a retry button
 * that repeats that load. Each load opens a connection, requests the page numbered by
 * currentPageIndex and hands the results to MainPage.showFilms. Reaching the end of the scroll
 * view appends the next page to the same StackLayout.
 */
using System;
using MySql.Data.MySqlClient;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace BridaLin
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SubtitlePage : ContentPage
    {
        /// <summary>
        /// Page number for the next request. Each request advances it, so the first load asks for
        /// page 0 and the first scroll load asks for page 1.
        /// </summary>
        int currentPageIndex = 0;
        /// <summary>
        /// True while a scroll load is in flight, so Scrolled events raised during its awaits
        /// return at once.
        /// </summary>
        bool addingMoreItems = false;
        public SubtitlePage()
        {
            InitializeComponent();
            if (Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
                fetchFilmsIntoTheLayout();
            else
            {
                var retryButton = new Button { Text = "دڵنیا بوونەوە" };
                retryButton.Clicked += RetryButton_Clicked;
                MainLayout.Content = new StackLayout { HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, Children = { new Label { Text = "تکایە دڵنیا بەرەوە لە بوونی خەتی ئینتەرنێت!!" }, retryButton } };
            }
        }

        void RetryButton_Clicked(object sender, EventArgs e)
        {
            // When still offline nothing happens and the prompt stays.
            if (Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
                fetchFilmsIntoTheLayout();
        }

        async void fetchFilmsIntoTheLayout()
        {
            App.showLoading("چاوەڕوان بە");
            var con = db.getConnection();
            await db.TryConnect(con);
            // TryConnect's result is judged only by the connection state afterwards.
            if (con.State != System.Data.ConnectionState.Open)
            {
                await DisplayAlert("ئاگاداری", "ببورە هەڵەیەک ڕوویدا لە، زووترین کاتدا چارەسەر دەکرێت.", "باشە");
                // The load ends here, with the loading indicator hidden and no list built.
                App.hideLoading();
                return;
            }
            var layout = new StackLayout();
            // The page index is advanced before the query completes, so the next scroll load asks
            // for the following batch.
            var films = await db.getLatestSubtitledFilms(con, currentPageIndex++);
            con.Close();
            // Items go into a fresh layout that replaces the page content only after loading is
            // hidden.
            MainPage.showFilms(films, layout, this);
            App.hideLoading();
            MainLayout.Content = layout;
        }
        private async void MainLayout_Scrolled(object sender, ScrolledEventArgs e)
        {
            if (addingMoreItems || MainPage.notReachedEnd(MainLayout))
                return;
            addingMoreItems = true;
            var con = db.getConnection();
            await db.TryConnect(con);
            var films = await db.getLatestSubtitledFilms(con, currentPageIndex++);
            // A null batch restores the index, so the next scroll asks for the same page again.
            if (films == null) currentPageIndex--;
            // Appends to the StackLayout currently held as MainLayout's content.
            MainPage.showFilms(films, (StackLayout)MainLayout.Content, this);
            addingMoreItems = false;
            con.Close();
        }
    }
}
