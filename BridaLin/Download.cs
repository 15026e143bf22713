/*
 * Wraps one file download on the shared download manager. InitializeDownload must run first to
 * create the file. StartDownloading and AbortDownloading then act on that file, and IsDownloading
 * reads its status.
 */
using System;
using System.Diagnostics;

using Plugin.DownloadManager;
using Plugin.DownloadManager.Abstractions;

namespace BridaLin {
    public class Download {
        /// <summary>
        /// Null until InitializeDownload runs. Start and Abort pass it to the manager as it stands.
        /// </summary>
        public IDownloadFile File;
        static Download() {
            // The handler is added to the shared manager once, so each collection change logs one
            // line.
            CrossDownloadManager.Current.CollectionChanged += (sender, e) =>
                Debug.WriteLine($"[DownloadManager] {e.Action} -> New items: {e.NewItems?.Count ?? 0} at {e.NewStartingIndex} || Old items: {e.OldItems?.Count ?? 0} at {e.OldStartingIndex}");
        }
        public void InitializeDownload(string link) {
            // A second call replaces the earlier file without aborting it.
            File = CrossDownloadManager.Current.CreateDownloadFile(link);
        }
        public void StartDownloading(bool mobileNetworkAllowed) {
            CrossDownloadManager.Current.Start(File, mobileNetworkAllowed);
        }
        public void AbortDownloading() {
            CrossDownloadManager.Current.Abort(File);
        }

        public bool IsDownloading() {
            if (File == null)
                return false;
            // Initialized, running, paused and pending count as active. Completed, canceled and
            // failed do not.
            switch(File.Status)
            {
                case DownloadFileStatus.INITIALIZED:
                case DownloadFileStatus.RUNNING:
                case DownloadFileStatus.PAUSED:
                case DownloadFileStatus.PENDING:
                    return true;
                case DownloadFileStatus.COMPLETED:
                case DownloadFileStatus.CANCELED:
                case DownloadFileStatus.FAILED:
                    return false;
            }
            // Reached only for a status outside the seven listed, such as an integer cast to the
            // enum.
            throw new ArgumentOutOfRangeException();
        }
    }
}
