// Stand-in for the Android head (BridaLin.Droid, not built here) and the device: Xamarin.Forms has no
// platform on this machine, so this console program does the head's part and no more. It sets the
// platform services, marks pages and views platform-enabled as renderers would, answers alerts by
// printing them, shows toasts, progress and the close request on the console, acts on the orientation
// messages, makes sure the documents folder exists and tells the download manager where files go;
// then it starts the app. Main prints what the screen shows once loading ends. Tests start behind the
// same Init and Start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Octane.Xamarin.Forms.VideoPlayer;
using Plugin.DownloadManager;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace BridaLin.Host
{
    public class Host : IPlatformServices, ISystemResourcesProvider, IMessage, IProgressInterface, ICloseApplication
    {
        static readonly HttpClient http = new HttpClient();
        public static Host Current { get; private set; }
        public static string Documents => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify);

        public int Loading;
        public bool Closed;
        public string Orientation = "portrait";
        public readonly List<string> Shown = new List<string>();

        public static void Main()
        {
            // The app's debug log goes to the console, as a phone's goes to its log.
            System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.ConsoleTraceListener());
            Init();
            App app = Start();
            // Loading ends when every shown progress is hidden and the screen has stayed still.
            for (int quiet = 0, waited = 0; quiet < 10 && waited < 600 && !Current.Closed; waited++)
            {
                Thread.Sleep(100);
                quiet = Current.Loading == 0 ? quiet + 1 : 0;
            }
            if (Current.Closed)
                return;
            var tabs = (TabbedPage)((NavigationPage)app.MainPage).CurrentPage;
            Console.WriteLine(tabs.Title);
            Console.WriteLine(string.Join(" | ", tabs.Children.Select(t => t == tabs.CurrentPage ? $"[{t.Title}]" : t.Title)));
            foreach (string text in Texts(tabs.CurrentPage))
                Console.WriteLine(text);
        }

        /// <summary>What the Android head does before the app starts.</summary>
        public static void Init()
        {
            Current = new Host();
            Device.PlatformServices = Current;
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(Current);
            DependencyService.RegisterSingleton<IMessage>(Current);
            DependencyService.RegisterSingleton<IProgressInterface>(Current);
            DependencyService.RegisterSingleton<ICloseApplication>(Current);
            MessagingCenter.Subscribe<Page, AlertArguments>(Current, Page.AlertSignalName, (page, alert) =>
            {
                Current.Say($"[alert] {alert.Title}: {alert.Message} ({alert.Accept})");
                alert.SetResult(true);
            });
            MessagingCenter.Subscribe<VideoPlayerPage>(Current, "allowLandScapePortrait", page => Current.Rotate("portrait and landscape"));
            MessagingCenter.Subscribe<VideoPlayerPage>(Current, "preventLandScape", page => Current.Rotate("portrait"));
            Directory.CreateDirectory(Documents);
            CrossDownloadManager.Current.PathNameForDownloadedFile =
                file => Path.Combine(Documents, Path.GetFileName(new Uri(file.Url).AbsolutePath));
        }

        /// <summary>Creates and starts the app as the head's activity does.</summary>
        public static App Start()
        {
            var app = new App();
            app.DescendantAdded += (s, e) => Enable(e.Element);
            app.ModalPushing += (s, e) => Enable(e.Modal);
            app.ModalPushed += (s, e) => e.Modal.SendAppearing();
            app.ModalPopped += (s, e) => e.Modal.SendDisappearing();
            Enable(app.MainPage);
            app.SendStart();
            return app;
        }

        /// <summary>The activity resumes: the app hears of it, then each shown player prepares again.</summary>
        public static void Resume(App app)
        {
            app.SendResume();
            foreach (VideoPlayer player in app.MainPage.Navigation.ModalStack.SelectMany(Descendants).OfType<VideoPlayer>())
                player.Play();
        }

        public static IEnumerable<Element> Descendants(Element element) =>
            new[] { element }.Concat(((IElementController)element).LogicalChildren.SelectMany(Descendants));

        /// <summary>The texts of the labels and buttons shown in an element, in order.</summary>
        public static IEnumerable<string> Texts(Element element) => Descendants(element)
            .Where(e => e is VisualElement v && v.IsVisible)
            .Select(e => (e as Label)?.Text ?? (e as Button)?.Text).Where(t => !string.IsNullOrEmpty(t));

        static void Enable(Element element)
        {
            foreach (IVisualElementController view in Descendants(element).OfType<IVisualElementController>())
                view.IsPlatformEnabled = true;
        }

        void Say(string text)
        {
            lock (Shown)
                Shown.Add(text);
            Console.WriteLine(text);
        }

        void Rotate(string orientation)
        {
            Orientation = orientation;
            Say("[orientation] " + orientation);
        }

        public void LongAlert(string message) => Say("[toast] " + message);
        public void ShortAlert(string message) => Say("[toast] " + message);

        public void Show(string title = "Loading")
        {
            Interlocked.Increment(ref Loading);
            Say("[loading] " + title);
        }

        public void Hide()
        {
            if (Interlocked.Decrement(ref Loading) < 0)
                Interlocked.Exchange(ref Loading, 0);
        }

        public void closeApplication()
        {
            Closed = true;
            Say("[closed]");
        }

        public IResourceDictionary GetSystemResources() => new ResourceDictionary();

        public bool IsInvokeRequired => false;
        public string RuntimePlatform => Device.Android;
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public void BeginInvokeOnMainThread(Action action) => action();
        public Ticker CreateTicker() => new HostTicker();
        public System.Reflection.Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => GetMD5Hash(input);
        public string GetMD5Hash(string input) => string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        public Color GetNamedColor(string name) => Color.Default;
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) =>
            size switch { NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Large => 22, _ => 18 };
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(0, 0));
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => http.GetStreamAsync(uri, cancellationToken);
        public IIsolatedStorageFile GetUserStoreForApplication() => new Store();
        public void OpenUriAction(Uri uri) => Say("[open] " + uri);
        public void QuitApplication() => Say("[quit]");

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ =>
            {
                if (!callback())
                    timer.Dispose();
            }, null, interval, interval);
        }

        /// <summary>The app's private storage, where Forms caches images: a folder of the user's.</summary>
        class Store : IIsolatedStorageFile
        {
            static string Full(string path) => Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "BridaLin.store", path);
            public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));
            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) =>
                Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
        }

        class HostTicker : Ticker
        {
            Timer timer;
            protected override void EnableTimer() => timer = new Timer(_ => SendSignals(), null, 0, 16);
            protected override void DisableTimer() => timer?.Dispose();
        }
    }
}
