/*
 * Covers the film and episode popups and video playback, with film links pointing at a local
 * Server. xUnit builds a new instance for each test and disposes it afterwards, so each test has
 * its own server on a fresh port. OpenFilmPopup and OpenEpisodes seed one film or one episode,
 * start the app and open the list's first entry. Play presses the popup's play button, and
 * assertions read the modal stack, the host's orientation and the database view counters.
 */
using System;
using System.Linq;
using Rg.Plugins.Popup.Pages;
using Octane.Xamarin.Forms.VideoPlayer;
using Xamarin.Forms;
using Xunit;

namespace BridaLin.Tests
{
    public class PlayTests : AppTest, IDisposable
    {
        readonly Server server = new Server();
        public void Dispose() => server.Dispose();

        /// <summary>
        /// The top of the modal stack, or null once every popup and player has closed.
        /// </summary>
        Page Modal => App.MainPage.Navigation.ModalStack.LastOrDefault();

        FilmPopupPage OpenFilmPopup(string file, int downloads = 0, int views = 0)
        {
            // One dubbed film links to the given file on the server, with Rate set to downloads
            // and Seen set to views.
            Sql("update Films set Rate=@1, Seen=@2 where ID=@0", Film("Mountain Road", true, 1, server.Url + file), downloads, views);
            Start();
            var tab = Tabs.Children.OfType<NewTabPage>().Single();
            ((IButtonController)FindIn<ImageButton>(tab)).SendClicked();
            return Assert.IsType<FilmPopupPage>(Modal);
        }

        VideoPlayerPage Play(Page popup)
        {
            ((IButtonController)FindIn<ImageButton>(popup, b => b.Source.ToString().Contains("ic_action_play"))).SendClicked();
            return Assert.IsType<VideoPlayerPage>(Modal);
        }

        SearchTabPage OpenEpisodes(int number, string file)
        {
            Part(Drama("Winter", 1), number, server.Url + file);
            Start();
            return Episodes("Winter");
        }

        [Fact]
        public void PopupShowsTheCardsDetailsAndClosesOnBackgroundOrBack()
        {
            var popup = OpenFilmPopup("film.mp4", 7, 12);
            Assert.Equal(new[] { "Mountain Road", "جۆر", "Action", "کات", "01:30:00", "داگرتن", "7", "بینەر", "12" }, Texts(popup));
            ((PopupPage)popup).SendBackgroundClicked();
            Assert.Null(Modal);
            var parts = OpenEpisodes(3, "part.mp4");
            ((IButtonController)FindIn<ImageButton>(parts.FindByName<ScrollView>("FilmsLayout"))).SendClicked();
            // An episode popup starts with the drama name and the part label for number 3.
            Assert.Equal(new[] { "Winter", "هەڵقەی 3" }, Texts(Modal).Take(2));
            Modal.SendBackButtonPressed();
            Assert.Null(Modal);
        }

        [Fact]
        public void PlayingAFilmCountsAViewAndPreparesTheStream()
        {
            var player = Play(OpenFilmPopup("film.mp4"));
            // Playback unlocks rotation, and the failure test below shows it returning to
            // portrait.
            Assert.Equal("portrait and landscape", Host.Host.Current.Orientation);
            // The view is counted in the background, so the Seen column is polled until it reaches
            // 1.
            WaitFor(() => Sql("select Seen from Films") == 1);
            WaitFor(() => Host.Host.Current.Loading == 0);
            // A stream that loads keeps the player open on top of the modal stack.
            Assert.Same(player, Modal);
        }

        [Fact]
        public void PlayingAnEpisodeCountsItsView()
        {
            var parts = OpenEpisodes(2, "part.mp4");
            ((IButtonController)FindIn<ImageButton>(parts.FindByName<ScrollView>("FilmsLayout"))).SendClicked();
            Play(Modal);
            // An episode's view goes to DramaParts, not Films.
            WaitFor(() => Sql("select Seen from DramaParts") == 1);
            WaitFor(() => Host.Host.Current.Loading == 0);
        }

        [Fact]
        public void AStreamThatFailsAlertsAndClosesThePlayer()
        {
            // The server waits about a second and then answers 404 for any path under /missing/.
            var popup = OpenFilmPopup("missing/film.mp4");
            Play(popup);
            // The player closes itself and the film popup is back on top.
            WaitFor(() => Modal == popup);
            Assert.Contains(Shown(), s => s.StartsWith("[alert]"));
            Assert.Equal("portrait", Host.Host.Current.Orientation);
        }

        [Fact]
        public void ResumingGoesBackToTheSavedPosition()
        {
            var page = Play(OpenFilmPopup("film.mp4"));
            WaitFor(() => Host.Host.Current.Loading == 0);
            var player = page.FindByName<VideoPlayer>("videoPlayerWidget");
            // Seeking to 42 before sleep and to 0 after it shows that the position comes back from
            // the sleep handler's saved value, not from the player.
            player.Seek(42);
            App.SendSleep();
            player.Seek(0);
            Host.Host.Resume(App);
            WaitFor(() => player.CurrentTime.TotalSeconds >= 42);
        }
    }
}
