/*
 * Searches dubbed films, subtitled films or dramas, or lists one drama's parts, and shows the
 * results page by page in a scrolling layout. The first constructor shows the search controls and
 * searches on a button click or Enter; the second hides them and loads the parts at once. Each
 * Search overload opens a db connection, fetches page 0 into a new StackLayout through the
 * MainPage display helpers and replaces FilmsLayout's content. The scroll handler then appends
 * later pages to that same layout, reusing the currentPageIndex, searchText and dramaPartsID kept
 * by the last search, while addingMoreItems keeps loads from overlapping.
 */
using System;
using System.Data;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;

namespace BridaLin
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchTabPage : ContentPage
    {
        /// <summary>
        /// Page number passed to the db calls; 0 is the first page of results, and
        /// each scroll-triggered load first increments it to fetch the next page.
        /// </summary>
        int currentPageIndex = 0;
        /// <summary>
        /// Chooses both the db search call and the MainPage display helper used in Search and in
        /// the scroll handler.
        /// </summary>
        ParentPages ParentPage;
        public enum ParentPages { Doblaj, Subtitle, Drama }
        /// <summary>
        /// Set only by the drama-parts constructor; the scroll handler checks it before ParentPage,
        /// so in that mode the ParentPage value, left at its default of Doblaj, is never used.
        /// </summary>
        bool isDramaParts = false;
        ulong dramaPartsID;
        string searchText;
        /// <summary>
        /// True while a scroll-triggered page is loading, so further Scrolled events during the
        /// await return early instead of fetching the same page twice.
        /// </summary>
        bool addingMoreItems = false;
        public SearchTabPage(ParentPages ParentPage)
        {
            InitializeComponent();
            this.ParentPage = ParentPage;
            if (ParentPage == ParentPages.Doblaj)
                this.Title = "گەڕان لە فیلمە دۆبلاژکراوەکان";
            else if (ParentPage == ParentPages.Subtitle)
                this.Title = "گەڕان لە فیلمە ژێرنوسکراوەکان";
            else
                this.Title = "گەڕان لە دراماکان";


            searchButton.Clicked += (s, e) =>
            {
                Search(searchEntry.Text);
            };

            searchEntry.Completed += (s, e) =>
            {
                Search(searchEntry.Text);
            };
        }

        /// <summary>
        /// Opens a single drama's parts list: there is nothing to type, so the top controls are
        /// hidden and the first page loads straight away.
        /// </summary>
        public SearchTabPage(ulong ID, string dramaName)
        {
            InitializeComponent();
            this.TopControls.IsVisible = false;
            this.isDramaParts = true;
            this.dramaPartsID = ID;
            this.Title = dramaName;
            Search(ID);
        }

        async void Search(string text)
        {

            //Check internet connection
            if (!Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
            {
                App.showMessage("تکایە دڵنیابەرەوە لە بوونی هێڵی ئینتەرنێت", false);
                return;
            }

            // A new search starts again from the first page, and the result layout is replaced
            // below rather than appended to.
            currentPageIndex = 0;
            searchText = text;
            App.showLoading("چاوەڕوان بە");

            // If TryConnect leaves the connection anything but Open, an alert is shown and the
            // current results stay on screen.
            var con = db.getConnection();
            await db.TryConnect(con);
            if (con.State != ConnectionState.Open)
            {
                await this.DisplayAlert("ئاگاداری", "ببورە هەڵەیەک ڕوویدا لە، زووترین کاتدا چارەسەر دەکرێت.", "باشە");
                App.hideLoading();
                return;
            }

            // A fresh layout, so a new search shows only its own results; the scroll handler later
            // casts FilmsLayout.Content back to StackLayout to append to it.
            var layout = new StackLayout();

            if (ParentPage == ParentPages.Doblaj)
            {
                var films = await db.searchDoblajFilms(con, currentPageIndex, text);
                MainPage.showFilms(films, layout, this);
            }
            else if (ParentPage == ParentPages.Subtitle)
            {
                var films = await db.searchSubtitledFilms(con, currentPageIndex, text);
                MainPage.showFilms(films, layout, this);
            }
            else
            {
                var dramas = await db.searchDramas(con, currentPageIndex, text);
                MainPage.showDramas(dramas, layout, this);
            }
            con.Close();
            App.hideLoading();
            FilmsLayout.Content = layout;
        }

        /// <summary>
        /// Same flow as the text search, but it has no connectivity check and fills the layout with
        /// the parts of the drama whose ID is given.
        /// </summary>
        async void Search(ulong ID)
        {

            currentPageIndex = 0;
            App.showLoading("چاوەڕوان بە");
            var con = db.getConnection();
            await db.TryConnect(con);
            if (con.State != ConnectionState.Open)
            {
                await this.DisplayAlert("ئاگاداری", "ببورە هەڵەیەک ڕوویدا لە، زووترین کاتدا چارەسەر دەکرێت.", "باشە");
                App.hideLoading();
                return;
            }

            var layout = new StackLayout();


            var dramaParts = await db.getDramaParts(con, currentPageIndex, ID);
            MainPage.showDramaParts(dramaParts, layout, this);
            con.Close();
            App.hideLoading();
            FilmsLayout.Content = layout;
        }
      
        async void FilmsLayout_Scrolled(object sender, ScrolledEventArgs e)
        {
            // Loads only when the scroll has reached the end of the content, as reported by
            // MainPage.notReachedEnd.
            if (addingMoreItems || MainPage.notReachedEnd(FilmsLayout))
                return;

            addingMoreItems = true;
            var con = db.getConnection();
            await db.TryConnect(con);


            if (isDramaParts)
            {
                // The index is raised before the call and lowered again on null, so a failed or
                // empty fetch can be retried: from page 2 it asks for 3, and on null it returns to
                // 2 so the next scroll asks for 3 again.
                DramaPartWidget[] dramaParts = await db.getDramaParts(con, ++currentPageIndex, dramaPartsID);
                if (dramaParts == null) currentPageIndex--;
                MainPage.showDramaParts(dramaParts, (StackLayout)FilmsLayout.Content, this);
            }
            else if (ParentPage == ParentPages.Doblaj)
            {
                // Uses the text of the last search, so editing the entry without searching again
                // does not change the query for later pages.
                FilmWidget[] films = await db.searchDoblajFilms(con, ++currentPageIndex, searchText);
                if (films == null) currentPageIndex--;
                MainPage.showFilms(films, (StackLayout)FilmsLayout.Content, this);
            }
            else if (ParentPage == ParentPages.Subtitle)
            {
                FilmWidget[] films = await db.searchSubtitledFilms(con, ++currentPageIndex, searchText);
                if (films == null) currentPageIndex--;
                MainPage.showFilms(films, (StackLayout)FilmsLayout.Content, this);
            }
            else
            {
                DramaWidget[] dramas = await db.searchDramas(con, ++currentPageIndex, searchText);
                if (dramas == null) currentPageIndex--;
                MainPage.showDramas(dramas, (StackLayout)FilmsLayout.Content, this);
            }
            // Cleared once the page has been appended, so the next scroll to the end can load the
            // following page.
            addingMoreItems = false;
            con.Close();
        }
    }
}
