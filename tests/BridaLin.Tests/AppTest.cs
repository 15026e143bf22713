/*
 * Base class for the app's tests. The static constructor moves the home folder to a temp path,
 * sends the app's Trace output to Log and runs the host's Init once per process. Each test's
 * constructor then wipes that folder, puts the stub plugins and the host's counters back to their
 * defaults, empties the MySQL tables at BRIDALIN_DB and seeds one category, quality and subtitle,
 * each with ID 1. A test inserts rows with Film, Drama and Part, launches the app with Start, then
 * drives it through the helpers that find elements, tap them and wait on conditions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BridaLin.Host;
using MySql.Data.MySqlClient;
using Plugin.Connectivity;
using Plugin.LatestVersion;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Forms;
using Xunit;

// Forms keeps its state in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BridaLin.Tests
{
    /// <summary>Each test starts from a new user's phone: an empty home folder, empty tables.</summary>
    public abstract class AppTest
    {
        /// <summary>
        /// Static, so it collects the Trace output of every test in the run; each test's
        /// constructor clears it.
        /// </summary>
        protected static readonly StringWriter Log = new StringWriter();
        static readonly string home = Path.Combine(Path.GetTempPath(), "bridalin-tests");

        static AppTest()
        {
            // This must run before Init, so the documents and local application data folders
            // resolve under home when .NET takes them from these variables, as it does on Unix.
            // With XDG_DATA_HOME cleared, local application data falls back under HOME too.
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Trace.Listeners.Add(new TextWriterTraceListener(Log));
            // Init runs once per process, so every test shares Host.Current and the constructor
            // below resets its fields.
            Host.Host.Init();
        }

        protected AppTest()
        {
            // Deleting home removes the previous test's downloaded files, preferences file and
            // image store. Documents must be made again, because Init created it only once.
            if (Directory.Exists(home))
                Directory.Delete(home, true);
            Directory.CreateDirectory(Host.Host.Documents);
            CrossConnectivity.Current.IsConnected = true;
            CrossPermissions.Current.Answer = PermissionStatus.Granted;
            CrossLatestVersion.Current.StoreVersion = null;
            // A count left in Loading would make every later Start wait until it times out.
            Host.Host.Current.Shown.Clear();
            Host.Host.Current.Loading = 0;
            Host.Host.Current.Closed = false;
            Log.GetStringBuilder().Clear();
            // Truncating also resets MySQL's auto-increment counters, so each test's first film or
            // drama gets ID 1. The seed rows use ID 1 because Film always inserts CategoryID,
            // SubtitleID and QualityID 1.
            foreach (string table in new[] { "Films", "Dramas", "DramaParts", "Categories", "Qualities", "Subtitles" })
                Sql("truncate table " + table);
            Sql("insert into Categories(ID, Category) values (1, 'Action'); insert into Qualities(ID, Quality) values (1, '720p');" +
                "insert into Subtitles(ID, Subtitle) values (1, 'Kurdish')");
        }

        /// <summary>
        /// Static, so it still holds the previous test's app and the next Start can detach that
        /// app.
        /// </summary>
        static App last;
        protected App App;
        protected TabbedPage Tabs => (TabbedPage)App.MainPage.Navigation.NavigationStack[0];

        /// <summary>Starts the app behind the host and waits until its loading ends.</summary>
        protected App Start()
        {
            // A new start ends the app before it, as a new process would: its downloads tab hears
            // no more downloads.
            if (last?.MainPage.Navigation.NavigationStack[0] is TabbedPage tabs)
            {
                // Single throws unless there is exactly one downloads tab. MessagingCenter
                // delivers by sender type, not by instance, so without these calls an old tab
                // would also act on each download sent by the new app's pages.
                var downloads = tabs.Children.OfType<DownloadTabPage>().Single();
                MessagingCenter.Unsubscribe<NewTabPage, string[]>(downloads, "DownloadFilm");
                MessagingCenter.Unsubscribe<SubtitlePage, string[]>(downloads, "DownloadFilm");
                MessagingCenter.Unsubscribe<SearchTabPage, string[]>(downloads, "DownloadFilm");
            }
            App = last = Host.Host.Start();
            // Start returns only when the host has no progress showing, plus WaitFor's 50 ms.
            WaitFor(() => Host.Host.Current.Loading == 0);
            return App;
        }

        /// <summary>
        /// Matches the item's Name, not its shown text. Activate runs the item as a tap would.
        /// </summary>
        protected void TapToolbar(string item) =>
            ((IMenuItemController)Tabs.ToolbarItems.Single(i => i.Name == item)).Activate();

        /// <summary>Taps the drama's card on the dramas tab and waits for its episode list.</summary>
        protected SearchTabPage Episodes(string drama)
        {
            // The card is the first Frame on the dramas tab whose first visible text equals the
            // name. The tap goes to its content's first gesture recognizer.
            var card = FindIn<Frame>(Tabs.Children.OfType<TopTabPage>().Single(), f => Texts(f).FirstOrDefault() == drama);
            ((TapGestureRecognizer)card.Content.GestureRecognizers[0]).SendTapped(card.Content);
            // Waits for both the push and the end of loading, so the episode list is filled before
            // it is returned.
            WaitFor(() => App.MainPage.Navigation.NavigationStack.Last() is SearchTabPage && Host.Host.Current.Loading == 0);
            return (SearchTabPage)App.MainPage.Navigation.NavigationStack.Last();
        }

        /// <summary>Runs act while the database server cannot be reached.</summary>
        protected static void Unreachable(Action act)
        {
            // Only the port changes, to 1, so every connection the app opens inside act fails. The
            // finally block restores the setting even when act throws.
            string reachable = Environment.GetEnvironmentVariable("BRIDALIN_DB");
            Environment.SetEnvironmentVariable("BRIDALIN_DB", new MySqlConnectionStringBuilder(reachable) { Port = 1 }.ConnectionString);
            try { act(); }
            finally { Environment.SetEnvironmentVariable("BRIDALIN_DB", reachable); }
        }

        /// <summary>
        /// Polls every 20 ms and fails the test with "timed out" after the given time (10 s by
        /// default). The 50 ms sleep afterwards applies even when the condition already held.
        /// </summary>
        protected static void WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.ElapsedMilliseconds < milliseconds, "timed out");
                Thread.Sleep(20);
            }
            Thread.Sleep(50);
        }

        /// <summary>
        /// Say appends from other threads, so a copy is taken under the same lock.
        /// </summary>
        protected static string[] Shown() { lock (Host.Host.Current.Shown) return Host.Host.Current.Shown.ToArray(); }

        protected static string[] Texts(Element element) => Host.Host.Texts(element).ToArray();

        /// <summary>
        /// The element itself is a candidate. First throws when nothing matches, which fails the
        /// test.
        /// </summary>
        protected static T FindIn<T>(Element element, Func<T, bool> match = null) where T : Element =>
            Host.Host.Descendants(element).OfType<T>().First(match ?? (_ => true));

        protected static long Sql(string sql, params object[] values)
        {
            using (var con = new MySqlConnection(Environment.GetEnvironmentVariable("BRIDALIN_DB")))
            {
                con.Open();
                var command = new MySqlCommand(sql, con);
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@" + i, values[i]);
                return Convert.ToInt64(command.ExecuteScalar() ?? command.LastInsertedId);
            }
        }

        /// <summary>
        /// Inserts a film with Rate 0 and returns its ID through last_insert_id. day shifts
        /// PublishDate from 2024-01-01, so day 3 gives 2024-01-04. A null isSorany stores NULL. By
        /// default the link points at port 1 of the local host.
        /// </summary>
        protected static long Film(string name, bool doblaj, int day, string link = "http://127.0.0.1:1/f.mp4", object isSorany = null) =>
            Sql("insert into Films(Link, ImageLink, Name, CategoryID, Language, Date, Time, Size, isDoblaj, isDrama, isSorany," +
                " SubtitleID, QualityID, Rate, Seen, Description, PublishDate) values (@0, 'i.jpg', @1, 1, 'Kurdish', '2020-01-01'," +
                " '01:30:00', 700, @2, 0, @3, 1, 1, 0, 0, 'd', @4); select last_insert_id()",
                link, name, doblaj, isSorany, new DateTime(2024, 1, 1).AddDays(day));

        /// <summary>
        /// Returns the new drama's ID, for use by Part. day sets PublishDate as in Film.
        /// </summary>
        protected static long Drama(string name, int day) =>
            Sql("insert into Dramas(Name, ImageLink, Language, Date, Description, PublishDate) values (@0, 'd.jpg', 'Kurdish'," +
                " '2020-01-01', 'd', @1); select last_insert_id()", name, new DateTime(2024, 1, 1).AddDays(day));

        /// <summary>
        /// Adds one episode, numbered number, to the drama with ID drama.
        /// </summary>
        protected static long Part(long drama, int number, string link = "http://127.0.0.1:1/p.mp4") =>
            Sql("insert into DramaParts(Number, Link, DramaID) values (@0, @1, @2); select last_insert_id()", number, link, drama);
    }
}
