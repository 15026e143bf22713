/*
 * Tests the downloads tab end to end. Each test seeds films or drama episodes whose links point at
 * its own Server, starts the app, opens a list card's popup and taps its download button. It then
 * checks the download cards, the host's toasts and alerts, the Films and DramaParts tables, the
 * "downloadedFiles" preference and the files in the documents folder. Links under "slow/" are used
 * where a download must still be running when the test looks, and a "missing/" link where one must
 * fail.
 */
using System;
using System.IO;
using System.Linq;
using Octane.Xamarin.Forms.VideoPlayer;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace BridaLin.Tests
{
    public class DownloadTests : AppTest, IDisposable
    {
        /// <summary>
        /// The status texts a download card shows while downloading, while queued and when done.
        /// </summary>
        const string Downloading = "داگرتن ...", InQueue = "لەنۆرەدایە ...", Ready = "ئامادەیە";
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own Server and disposes
        /// it afterwards.
        /// </summary>
        readonly Server server = new Server();
        public void Dispose() => server.Dispose();

        /// <summary>
        /// Each Frame in the StackLayout inside the downloads tab's mainLayout ScrollView is one
        /// download card.
        /// </summary>
        Frame[] Cards => ((StackLayout)Tabs.Children.OfType<DownloadTabPage>().Single().FindByName<ScrollView>("mainLayout").Content)
            .Children.OfType<Frame>().ToArray();
        /// <summary>
        /// Matches on a prefix because an episode card's first text is the drama name, a newline
        /// and the episode, as checked at the end. Gives null when no card matches.
        /// </summary>
        Frame Card(string name) => Cards.SingleOrDefault(c => Texts(c)[0].StartsWith(name));
        /// <summary>
        /// Picks the button whose image source names the icon.
        /// </summary>
        static ImageButton Button(Element card, string icon) => FindIn<ImageButton>(card, b => b.Source.ToString().Contains(icon));
        static void Tap(Element card, string icon) => ((IButtonController)Button(card, icon)).SendClicked();
        /// <summary>
        /// The app's saved download records. The tests split them by newline and each record by
        /// ';', with the link first.
        /// </summary>
        static string Records => Preferences.Get("downloadedFiles", "");
        static string FileOf(string name) => Path.Combine(Host.Host.Documents, name);

        /// <summary>
        /// Counts the possible answers to a download request: a new card, a toast starting with the
        /// refusal text, or any alert. For example, 1 card and 0 toasts give 1, and a refused
        /// duplicate raises it to 2.
        /// </summary>
        int Handled => Cards.Length + Shown().Count(s => s.StartsWith("[toast] ببورە") || s.StartsWith("[alert]"));

        /// <summary>Downloads from the popup of the list card whose first text starts with name.</summary>
        void Download(Page list, string name)
        {
            int handled = Handled;
            var card = FindIn<Frame>(list, f => Texts(f).FirstOrDefault()?.StartsWith(name) == true);
            ((IButtonController)FindIn<ImageButton>(card)).SendClicked();
            // The popup is the modal that the card's button pushed. Pressing back closes it before
            // the wait.
            var popup = App.MainPage.Navigation.ModalStack.Last();
            Tap(popup, "ic_action_download");
            popup.SendBackButtonPressed();
            WaitFor(() => Handled > handled);
        }

        void WaitReady(string name) => WaitFor(() => Card(name) != null && Texts(Card(name)).Contains(Ready));

        /// <summary>
        /// Asserts that the play tap pushed exactly one modal, then returns its player's source,
        /// which is a file path for a download.
        /// </summary>
        string PlayedFile(Frame card)
        {
            int modals = App.MainPage.Navigation.ModalStack.Count;
            Tap(card, "ic_action_play");
            Assert.Equal(modals + 1, App.MainPage.Navigation.ModalStack.Count);
            return FindIn<VideoPlayer>(App.MainPage.Navigation.ModalStack.Last()).Source.ToString();
        }

        [Fact]
        public void FilmsDownloadFromTheTabsAndSearchIntoTheDocumentsFolder()
        {
            Film("Dubbed", true, 1, server.Url + "slow/dub.mp4");
            Film("Subbed", false, 2, server.Url + "sub.mp4");
            Film("Found", true, 3, server.Url + "found.mp4");
            Start();
            Download(Tabs.Children.OfType<NewTabPage>().Single(), "Dubbed");
            Assert.Contains("[toast] داگرتن ...", Shown());
            Assert.Contains(Downloading, Texts(Card("Dubbed")));
            var bar = FindIn<ProgressBar>(Card("Dubbed"));
            // A value strictly between 0 and 1 shows that progress was reported while the file was
            // still arriving.
            WaitFor(() => bar.Progress > 0 && bar.Progress < 1);
            Download(Tabs.Children.OfType<SubtitlePage>().Single(), "Subbed");
            Tabs.CurrentPage = Tabs.Children.OfType<NewTabPage>().Single();
            TapToolbar("MenuItemSearch");
            var search = (SearchTabPage)App.MainPage.Navigation.NavigationStack.Last();
            ((IEntryController)search.FindByName<Entry>("searchEntry")).SendCompleted();
            WaitFor(() => Texts(search).Contains("Found"));
            Download(search, "Found");
            foreach (string name in new[] { "Dubbed", "Subbed", "Found" })
                WaitReady(name);
            // Each film's Rate went from Film's 0 to 1 when its download was recorded.
            Assert.Equal(new long[] { 1, 1, 1 }, new[] { "Dubbed", "Subbed", "Found" }.Select(n => Sql("select Rate from Films where Name=@0", n)));
            // Each file holds the server's whole body.
            Assert.All(new[] { "dub.mp4", "sub.mp4", "found.mp4" }, f => Assert.Equal(Server.Body.Length, new FileInfo(FileOf(f)).Length));
            Assert.True(Button(Card("Dubbed"), "ic_action_play").IsEnabled);
            Assert.Equal(FileOf("dub.mp4"), PlayedFile(Card("Dubbed")));
        }

        [Fact]
        public void AnEpisodeDownloadsWithItsNumber()
        {
            Part(Drama("Winter", 1), 3, server.Url + "winter3.mp4");
            Start();
            Download(Episodes("Winter"), "هەڵقەی 3");
            WaitReady("Winter");
            // The card's second text is the episode label.
            Assert.Equal("هەڵقەی 3", Texts(Card("Winter"))[1]);
            Assert.Equal(1, Sql("select Download from DramaParts"));
            Assert.True(File.Exists(FileOf("winter3.mp4")));
        }

        [Fact]
        public void ADownloadThatCannotBeRecordedAlertsAndSendsNothing()
        {
            Film("Film", true, 1, server.Url + "film.mp4");
            Start();
            // The database is unreachable only while the download is requested. The checks below
            // run with the connection restored.
            Unreachable(() => Download(Tabs.Children.OfType<NewTabPage>().Single(), "Film"));
            Assert.Contains(Shown(), s => s.StartsWith("[alert] ئاگاداری"));
            Assert.Empty(Cards);
            Assert.Equal(0, Sql("select Rate from Films"));
        }

        [Fact]
        public void ASecondDownloadWaitsInTheQueueAndDuplicatesAreRefused()
        {
            Film("First", true, 2, server.Url + "slow/first.mp4");
            Film("Second", true, 1, server.Url + "second.mp4");
            Start();
            var tab = Tabs.Children.OfType<NewTabPage>().Single();
            // The second tap on First is refused while First runs, and Second waits behind it.
            Download(tab, "First");
            Download(tab, "Second");
            Download(tab, "First");
            Assert.Contains(InQueue, Texts(Card("Second")));
            Assert.False(Button(Card("Second"), "ic_action_play").IsEnabled);
            // Second is refused while queued, and First again once Second is ready. These refusals
            // and the one at 811 make the three toasts counted below.
            Download(tab, "Second");
            WaitReady("Second");
            Download(tab, "First");
            Assert.Equal(3, Shown().Count(s => s.StartsWith("[toast] ببورە")));
            Assert.Equal(2, Cards.Length);
            Assert.Equal(FileOf("second.mp4"), PlayedFile(Card("Second")));
        }

        [Fact]
        public void CancelAndFailureRemoveTheDownloadAndMoveTheQueue()
        {
            Film("Long", true, 4, server.Url + "slow/long.mp4");
            Film("Next", true, 3, server.Url + "next.mp4");
            Film("Broken", true, 2, server.Url + "missing/broken.mp4");
            Film("After", true, 1, server.Url + "after.mp4");
            Start();
            var tab = Tabs.Children.OfType<NewTabPage>().Single();
            Download(tab, "Long");
            Download(tab, "Next");
            // Cancelling the running card removes it at once, lets Next start and leaves no
            // long.mp4.
            Tap(Card("Long"), "ic_action_cancel");
            Assert.Null(Card("Long"));
            WaitReady("Next");
            // The missing link fails, so Broken's card goes away and an alert is shown. Only the
            // finished Next and After appear in the records after the first line.
            Download(tab, "Broken");
            Download(tab, "After");
            WaitReady("After");
            Assert.Null(Card("Broken"));
            Assert.Contains(Shown(), s => s.StartsWith("[alert]"));
            Assert.Equal(new[] { "next.mp4", "after.mp4" }, Records.Split('\n').Skip(1).Select(r => r.Split(';')[0].Split('/').Last()));
            Assert.False(File.Exists(FileOf("long.mp4")));
        }

        [Fact]
        public void SavedDownloadsComeBackAtStartAndDeleteLeavesTheOthers()
        {
            Start();
            // With nothing downloaded, the tab shows only its empty text.
            Assert.Equal(new[] { "هیچ فیلمێک دانەگیراوە" }, Texts(Tabs.Children.OfType<DownloadTabPage>().Single()));
            Film("Kept", true, 2, server.Url + "kept.mp4");
            Film("Gone", true, 1, server.Url + "gone.mp4");
            Part(Drama("Winter", 1), 5, server.Url + "winter5.mp4");
            Start();
            foreach (string name in new[] { "Kept", "Gone" })
            {
                Download(Tabs.Children.OfType<NewTabPage>().Single(), name);
                WaitReady(name);
            }
            Download(Episodes("Winter"), "هەڵقەی 5");
            WaitReady("Winter");
            string[] saved = Records.Split('\n');
            // The file is deleted without the app knowing, so at the next start Gone's card does
            // not come back while the others do.
            File.Delete(FileOf("gone.mp4"));
            Start();
            Assert.Equal(new[] { "Kept", "Winter\nهەڵقەی 5" }, Cards.Select(c => Texts(c)[0]));
            Assert.Equal(FileOf("kept.mp4"), PlayedFile(Card("Kept")));
            // Cancelling a finished card removes its card and its record and leaves the other
            // records as they were. The last Start shows that the removal lasted.
            Tap(Card("Kept"), "ic_action_cancel");
            Assert.Null(Card("Kept"));
            Assert.Equal(saved.Where(r => !r.Contains("kept.mp4")), Records.Split('\n'));
            Start();
            Assert.Equal(new[] { "Winter\nهەڵقەی 5" }, Cards.Select(c => Texts(c)[0]));
        }
    }
}
