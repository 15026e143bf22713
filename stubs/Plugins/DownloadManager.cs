// Stand-in for Plugin.DownloadManager (not served here), the phone's download service: an HTTP
// download to the path that the host sets through PathNameForDownloadedFile, progress as bytes
// arrive, COMPLETED at the end, FAILED with the reason on an error, CANCELED on Abort.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Plugin.DownloadManager.Abstractions;

namespace Plugin.DownloadManager.Abstractions
{
    public enum DownloadFileStatus { INITIALIZED, PENDING, RUNNING, PAUSED, COMPLETED, CANCELED, FAILED }

    public interface IDownloadFile : INotifyPropertyChanged
    {
        string Url { get; }
        DownloadFileStatus Status { get; }
        string StatusDetails { get; }
        float TotalBytesWritten { get; }
        float TotalBytesExpected { get; }
    }
}

namespace Plugin.DownloadManager
{
    class DownloadFile : IDownloadFile
    {
        DownloadFileStatus status;
        float written, expected;

        public DownloadFile(string url) => Url = url;

        public event PropertyChangedEventHandler PropertyChanged;
        public string Url { get; }
        public string StatusDetails { get; set; }
        public DownloadFileStatus Status { get => status; set => Set(ref status, value); }
        public float TotalBytesWritten { get => written; set => Set(ref written, value); }
        public float TotalBytesExpected { get => expected; set => Set(ref expected, value); }
        internal readonly CancellationTokenSource Cancel = new CancellationTokenSource();

        void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public class DownloadManager
    {
        static readonly HttpClient http = new HttpClient();
        readonly ObservableCollection<IDownloadFile> queue = new ObservableCollection<IDownloadFile>();

        public Func<IDownloadFile, string> PathNameForDownloadedFile { get; set; }

        public event NotifyCollectionChangedEventHandler CollectionChanged
        {
            add => queue.CollectionChanged += value;
            remove => queue.CollectionChanged -= value;
        }

        public IDownloadFile CreateDownloadFile(string url) => new DownloadFile(url);

        /// <summary>There is no mobile network here, so mobileNetworkAllowed changes nothing.</summary>
        public void Start(IDownloadFile file, bool mobileNetworkAllowed)
        {
            var download = (DownloadFile)file;
            lock (queue)
                queue.Add(download);
            download.Status = DownloadFileStatus.PENDING;
            Task.Run(() => Run(download, PathNameForDownloadedFile(download)));
        }

        public void Abort(IDownloadFile file)
        {
            ((DownloadFile)file).Cancel.Cancel();
            Finish((DownloadFile)file, DownloadFileStatus.CANCELED, null);
        }

        async Task Run(DownloadFile download, string path)
        {
            try
            {
                CancellationToken token = download.Cancel.Token;
                using (var response = await http.GetAsync(download.Url, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    response.EnsureSuccessStatusCode();
                    download.TotalBytesExpected = response.Content.Headers.ContentLength ?? -1;
                    download.Status = DownloadFileStatus.RUNNING;
                    using (Stream input = await response.Content.ReadAsStreamAsync())
                    using (Stream output = File.Create(path))
                    {
                        var buffer = new byte[64 * 1024];
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read, token);
                            download.TotalBytesWritten += read;
                        }
                    }
                }
                Finish(download, DownloadFileStatus.COMPLETED, null);
            }
            catch (Exception ex)
            {
                File.Delete(path);
                Finish(download, DownloadFileStatus.FAILED, ex.Message);
            }
        }

        /// <summary>A file ends once: whichever of completion, failure or abort comes first.</summary>
        void Finish(DownloadFile download, DownloadFileStatus status, string details)
        {
            lock (queue)
                if (!queue.Remove(download))
                    return;
            download.StatusDetails = details;
            download.Status = status;
        }
    }

    public static class CrossDownloadManager
    {
        public static DownloadManager Current { get; } = new DownloadManager();
    }
}
