// Stand-in for Octane.Xamarin.Forms.VideoPlayer (not served here) and its phone renderer: Play()
// opens the source (an existing file, or a URL that answers) and reports Prepared, or Failed when it
// cannot; CurrentTime runs from the start of play and Seek moves it. The host calls Play() again when
// the app resumes, as a phone's player prepares its source again.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Octane.Xamarin.Forms.VideoPlayer.Constants;
using Octane.Xamarin.Forms.VideoPlayer.Events;

namespace Octane.Xamarin.Forms.VideoPlayer.Constants
{
    public enum PlayerState { Prepared }
}

namespace Octane.Xamarin.Forms.VideoPlayer.Events
{
    public class VideoPlayerErrorEventArgs : EventArgs
    {
        public VideoPlayerErrorEventArgs(string message) => Message = message;
        public string Message { get; }
    }

    public class PlayerStateChangedEventArgs : EventArgs
    {
        public PlayerStateChangedEventArgs(PlayerState state) => CurrentState = state;
        public PlayerState CurrentState { get; }
    }
}

namespace Octane.Xamarin.Forms.VideoPlayer
{
    public class VideoSource
    {
        static readonly HttpClient http = new HttpClient();
        readonly Uri uri;
        readonly string path;

        VideoSource(Uri uri, string path)
        {
            this.uri = uri;
            this.path = path;
        }

        /// <summary>Null for text that is no absolute URI.</summary>
        public static VideoSource FromUri(string uri) =>
            Uri.TryCreate(uri, UriKind.Absolute, out Uri parsed) ? new VideoSource(parsed, null) : null;

        public static implicit operator VideoSource(string path) => path == null ? null : new VideoSource(null, path);

        internal async Task<bool> CanOpen()
        {
            if (path != null || uri.IsFile)
                return File.Exists(path ?? uri.LocalPath);
            try
            {
                using (var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead))
                    return response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override string ToString() => path ?? uri.ToString();
    }

    public class VideoPlayer : global::Xamarin.Forms.View
    {
        readonly Stopwatch clock = new Stopwatch();
        TimeSpan start;

        public bool AutoPlay { get; set; }
        public VideoSource Source { get; set; }
        public TimeSpan CurrentTime => start + clock.Elapsed;

        public event EventHandler<VideoPlayerErrorEventArgs> Failed;
        public event EventHandler<PlayerStateChangedEventArgs> PlayerStateChanged;

        /// <summary>Prepares the source from its start and plays it.</summary>
        public async void Play()
        {
            VideoSource source = Source;
            if (source == null || !await source.CanOpen())
            {
                clock.Reset();
                Failed?.Invoke(this, new VideoPlayerErrorEventArgs("cannot open " + source));
                return;
            }
            Seek(0);
            PlayerStateChanged?.Invoke(this, new PlayerStateChangedEventArgs(PlayerState.Prepared));
        }

        public void Seek(int seconds)
        {
            start = TimeSpan.FromSeconds(seconds);
            clock.Restart();
        }
    }
}
