/*
 * Drives the app's film lists through the UI against a seeded database, covering the dubbed,
 * subtitled and drama tabs, episode lists, search, offline handling and the film card popup. Small
 * helpers find a page's ScrollView, cast its content to the StackLayout of rows, and trigger
 * paging by scrolling past the end and waiting for the row count to grow. Each test seeds rows,
 * calls Start, then reads rendered texts. Loading == 0 is the signal, used throughout, that
 * background queries have finished. The last test skips the UI and feeds a query result straight
 * to FilmWidget.getFilmWidgets.
 */
using System;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using Plugin.Connectivity;
using Xamarin.Forms;
using Xunit;

namespace BridaLin.Tests
{
    public class ListTests : AppTest
    {
        static StackLayout List(Page page, string scroll = "MainLayout") => (StackLayout)page.FindByName<ScrollView>(scroll).Content;

        static void ScrollToEnd(Page page, string scroll = "MainLayout")
        {
            // The row count is captured before scrolling, so the wait below ends only when a new
            // page has added rows; calling this with nothing left to load leaves the wait
            // unsatisfied.
            int rows = List(page, scroll).Children.Count;
            var view = page.FindByName<ScrollView>(scroll);
            ((IScrollViewController)view).SetScrolledPosition(0, view.ScrollY + 1000);
            WaitFor(() => List(page, scroll).Children.Count > rows);
        }

        static string[] Names(Page page, string scroll = "MainLayout") => Texts(List(page, scroll));

        T Open<T>(Action tap) where T : Page
        {
            tap();
            // Both conditions are needed: the page can be pushed before its query finishes, so
            // checking only the stack type would return a page with an empty list.
            WaitFor(() => App.MainPage.Navigation.NavigationStack.Last() is T && Host.Host.Current.Loading == 0);
            return (T)App.MainPage.Navigation.NavigationStack.Last();
        }

        SearchTabPage Search(Page tab, string term)
        {
            // The search toolbar item acts on the current tab's list, so the tab is selected
            // before the item is tapped.
            Tabs.CurrentPage = tab;
            var page = Open<SearchTabPage>(() => TapToolbar("MenuItemSearch"));
            page.FindByName<Entry>("searchEntry").Text = term;
            ((IButtonController)page.FindByName<ImageButton>("searchButton")).SendClicked();
            // A fresh SearchTabPage has null FilmsLayout content until a search returns, so this
            // waits for the result list itself.
            WaitFor(() => page.FindByName<ScrollView>("FilmsLayout").Content != null && Host.Host.Current.Loading == 0);
            return page;
        }

        [Fact]
        public void DubbedTabShowsNewestDubbedFilmsTwoARowAndMoreOnScroll()
        {
            // Nine dubbed films on days 1 to 9 make one full page of eight plus one left over for
            // the next page.
            for (int day = 1; day <= 9; day++)
                Film("dub" + day, true, day);
            // The subtitled film and the dubbed drama are newer than every dub, so their absence
            // from the first page shows this tab filters them out.
            Film("sub", false, 20);
            Sql("update Films set isDrama=1 where ID=@0", Film("dramafilm", true, 21));
            Start();
            var tab = Tabs.Children.OfType<NewTabPage>().Single();
            // Eight names laid out two to a row make four Grid rows, newest day first.
            Assert.Equal(new[] { "dub9", "dub8", "dub7", "dub6", "dub5", "dub4", "dub3", "dub2" }, Names(tab));
            Assert.All(List(tab).Children, row => Assert.Equal(2, ((Grid)row).Children.Count));
            ScrollToEnd(tab);
            var last = (Grid)List(tab).Children.Last();
            Assert.Equal(new[] { "dub1" }, Texts(last));
            // The odd ninth film sits alone in its row, and the second cell holds a StackLayout
            // filler.
            Assert.IsType<StackLayout>(last.Children[1]);
        }

        [Fact]
        public void OfflineTabRetriesOnceOnline()
        {
            Film("dub", true, 1);
            CrossConnectivity.Current.IsConnected = false;
            Start();
            var tab = Tabs.Children.OfType<NewTabPage>().Single();
            // Starting offline puts a retry button in the tab in place of the list.
            var retry = FindIn<Button>(tab);
            CrossConnectivity.Current.IsConnected = true;
            ((IButtonController)retry).SendClicked();
            WaitFor(() => Texts(tab).SequenceEqual(new[] { "dub" }));
        }

        [Fact]
        public void AnUnreachableDatabaseAlertsAndTheAppGoesOn()
        {
            for (int day = 1; day <= 9; day++)
                Film("dub" + day, true, day);
            Drama("drama", 1);
            Start();
            var tab = Tabs.Children.OfType<NewTabPage>().Single();
            // Inside this block the database is unreachable, so paging, search and the episode
            // list each fail while the app keeps running.
            Unreachable(() =>
            {
                var view = tab.FindByName<ScrollView>("MainLayout");
                ((IScrollViewController)view).SetScrolledPosition(0, view.ScrollY + 1000);
                var search = Open<SearchTabPage>(() => TapToolbar("MenuItemSearch"));
                ((IButtonController)search.FindByName<ImageButton>("searchButton")).SendClicked();
                WaitFor(() => Host.Host.Current.Loading == 0);
                App.MainPage.Navigation.PopAsync();
                Episodes("drama");
            });
            // The three failing actions inside the block produce two alerts in total.
            Assert.Equal(2, Shown().Count(s => s.StartsWith("[alert]")));
            ScrollToEnd(tab);
            // Once the database is reachable again, scrolling still loads the page that failed,
            // ending with dub1 in the last row.
            Assert.Equal(new[] { "dub1" }, Texts(List(tab).Children.Last()));
            Unreachable(() => Start());
            // A Start while the database is unreachable adds three alerts to the earlier two, for
            // five.
            Assert.Equal(5, Shown().Count(s => s.StartsWith("[alert]")));
        }

        [Fact]
        public void SubtitledTabPagesByEightWithoutRepeats()
        {
            // Seventeen films take three pages of 8, 8 and 1; two scrolls load them all.
            for (int day = 1; day <= 17; day++)
                Film("sub" + day, false, day);
            Film("dub", true, 30);
            Start();
            var tab = Tabs.Children.OfType<SubtitlePage>().Single();
            ScrollToEnd(tab);
            ScrollToEnd(tab);
            // The exact sequence 17 down to 1 shows that no film repeats across page boundaries.
            Assert.Equal(Enumerable.Range(1, 17).Reverse().Select(d => "sub" + d), Names(tab));
        }

        [Fact]
        public void DramasTabPagesAndOpensADramasEpisodes()
        {
            // drama1 has the oldest day, so it lands on the second page; it alone gets nine parts.
            long first = Drama("drama1", 1);
            for (int day = 2; day <= 9; day++)
                Drama("drama" + day, day);
            for (int number = 1; number <= 9; number++)
                Part(first, number);
            Start();
            var tab = Tabs.Children.OfType<TopTabPage>().Single();
            // Drama cards are one per row, so eight children is one page of eight.
            Assert.Equal(8, List(tab).Children.Count);
            ScrollToEnd(tab);
            var card = (Frame)List(tab).Children.Last();
            Assert.Equal("drama1", Texts(card)[0]);
            var parts = Episodes("drama1");
            Assert.Equal("drama1", parts.Title);
            // Nine parts first show four rows, then every part once the list is scrolled.
            Assert.Equal(4, List(parts, "FilmsLayout").Children.Count);
            ScrollToEnd(parts, "FilmsLayout");
            Assert.Equal(9, Names(parts, "FilmsLayout").Length);
            App.MainPage.Navigation.PopAsync();
            // The drama card's image button opens the same episode list, titled with the drama
            // name.
            Assert.Equal("drama1", Open<SearchTabPage>(() => ((IButtonController)FindIn<ImageButton>(card)).SendClicked()).Title);
        }

        [Fact]
        public void SearchOrdersByWhereTheTermStandsAndPagesOnScroll()
        {
            // Names "star", "xstar", "xxstar" and so on put the term at growing offsets, with day
            // equal to the offset.
            for (int i = 0; i < 9; i++)
                Film(new string('x', i) + "star", true, i);
            Film("star sub", false, 20);
            Start();
            // Searching in upper case still matches, and "star sub" stays out because it is not in
            // the dubbed tab's list.
            var page = Search(Tabs.Children.OfType<NewTabPage>().Single(), "STAR");
            // Results are ordered by where the term starts in the name, not by day, so i = 0 to 7
            // fill the first page.
            Assert.Equal(Enumerable.Range(0, 8).Select(i => new string('x', i) + "star"), Names(page, "FilmsLayout"));
            ScrollToEnd(page, "FilmsLayout");
            Assert.Equal("xxxxxxxxstar", Names(page, "FilmsLayout").Last());
            page.FindByName<Entry>("searchEntry").Text = "xxxxxxxxs";
            ((IEntryController)page.FindByName<Entry>("searchEntry")).SendCompleted();
            WaitFor(() => Names(page, "FilmsLayout").SequenceEqual(new[] { "xxxxxxxxstar" }));
        }

        [Fact]
        public void SearchFromEachTabSearchesItsOwnList()
        {
            Film("moon dub", true, 1);
            Film("moon sub", false, 2);
            Drama("moon drama", 3);
            Start();
            // Searching from a tab returns only that tab's kind of film.
            Assert.Equal(new[] { "moon sub" }, Names(Search(Tabs.Children.OfType<SubtitlePage>().Single(), "moon"), "FilmsLayout"));
            App.MainPage.Navigation.PopAsync();
            var dramas = Search(Tabs.Children.OfType<TopTabPage>().Single(), "moon");
            Assert.Equal("moon drama", Names(dramas, "FilmsLayout")[0]);
            App.MainPage.Navigation.PopAsync();
            Tabs.CurrentPage = Tabs.Children.OfType<DownloadTabPage>().Single();
            TapToolbar("MenuItemSearch");
            // The downloads tab has no list to search, so the toolbar item pushes no page and
            // shows an alert.
            Assert.Single(App.MainPage.Navigation.NavigationStack);
            Assert.Contains(Shown(), s => s.StartsWith("[alert] ئاگاداری"));
        }

        [Fact]
        public void SearchOfflineShowsAToastAndQueriesNothing()
        {
            Film("moon", true, 1);
            Start();
            CrossConnectivity.Current.IsConnected = false;
            var page = Open<SearchTabPage>(() => TapToolbar("MenuItemSearch"));
            ((IEntryController)page.FindByName<Entry>("searchEntry")).SendCompleted();
            Assert.Contains(Shown(), s => s.StartsWith("[toast]"));
            // Offline, the search sends no query and the results area stays null.
            Assert.Null(page.FindByName<ScrollView>("FilmsLayout").Content);
        }

        [Fact]
        public void FilmCardShortensLongNamesAndCountsInThousands()
        {
            // The 30-character name and the thousand-plus Seen value exercise the card's
            // shortening and count formatting.
            Sql("update Films set Seen=1250, Rate=999 where ID=@0", Film("A Name Of Exactly Thirty Chars", true, 1));
            Start();
            var tab = Tabs.Children.OfType<NewTabPage>().Single();
            // The first 19 characters are kept and "..." appended, giving 22 characters.
            Assert.Equal(new[] { "A Name Of Exactly T..." }, Names(tab));
            ((IButtonController)FindIn<ImageButton>(List(tab))).SendClicked();
            var popup = Assert.IsType<FilmPopupPage>(App.MainPage.Navigation.ModalStack.Single());
            // The popup shows the full name; Seen 1250 is shown as "1.3K", while Rate 999, under a
            // thousand, is shown unchanged.
            Assert.Equal(new[] { "A Name Of Exactly Thirty Chars", "جۆر", "Action", "کات", "01:30:00", "داگرتن", "999", "بینەر", "1.3K" },
                Texts(popup));
        }

        [Fact]
        public void NullDramaAndSoranyFlagsReadAsFalse()
        {
            Film("flags", true, 1, isSorany: null);
            // With no WHERE clause this clears isDrama on every film, while isSorany is stored as
            // NULL when the film is created.
            Sql("update Films set isDrama=NULL");
            var table = new DataTable();
            // The connection string comes from the BRIDALIN_DB environment variable, and the query
            // selects the columns getFilmWidgets reads, joined to their lookup tables.
            using (var con = new MySqlConnection(Environment.GetEnvironmentVariable("BRIDALIN_DB")))
                new MySqlDataAdapter("select f.ID, Link, ImageLink, Name, Category, Language, Date, Time, Size, isDoblaj, isDrama, isSorany," +
                    " Subtitle, Quality, Rate, Seen, Description from Films f join Categories c on f.CategoryID = c.ID" +
                    " join Subtitles s on f.SubtitleID = s.ID join Qualities q on f.QualityID = q.ID", con).Fill(table);
            var film = FilmWidget.getFilmWidgets(table).Single();
            Assert.False(film.isDrama);
            Assert.False(film.isSorany);
        }
    }
}
