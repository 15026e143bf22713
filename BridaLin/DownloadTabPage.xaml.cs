/*
 * Shows the film download list. The page restores finished downloads saved in Preferences and
 * takes "DownloadFilm" messages from four other pages. It runs one download at a time and queues
 * the rest. Each film is a DownloadWidget: its Content sits in the layout while the widget itself
 * is tracked in widgets, and its Type (Downloading, InQueue, Downloaded) decides how it is found
 * and which button handlers it gets. Saved records are newline-separated strings whose first ';'
 * field is the film link. When a download ends, the status handler in StartDownloadingFilm
 * promotes the first queued widget through DownloadFilm(DownloadWidget).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MySql.Data.MySqlClient;
using Plugin.Connectivity;
using Plugin.DownloadManager;
using Plugin.DownloadManager.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BridaLin
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DownloadTabPage : ContentPage
    {
        /// <summary>
        /// Preferences key holding the saved records, one per line; the stored text begins with
        /// '\n' after the first append because appendPreferences always adds one before each
        /// record.
        /// </summary>
        static readonly string DOWNLOADS = "downloadedFiles";
        /// <summary>
        /// True while the layout shows only the placeholder label; both DownloadFilm overloads
        /// check it and swap in an empty StackLayout before adding widgets.
        /// </summary>
        bool isEmpty;
        /// <summary>
        /// mainLayout scrolls a single StackLayout, and every widget add, insert and remove goes
        /// through this cast, so Content must stay a StackLayout.
        /// </summary>
        private StackLayout getLayout()
        {
            return (StackLayout)mainLayout.Content;
        }

        /// <summary>
        /// At most one widget is expected to be Downloading; null means none is running, which
        /// callers read as "a new film can start now".
        /// </summary>
        private DownloadWidget downloadingWidget()
        {
            return widgets.Find((DownloadWidget e)
                => e.Type is DownloadWidget.Types.Downloading);
        }

        /// <summary>
        /// Queued widgets in the order they sit in widgets, so index 0 is the next one promoted.
        /// </summary>
        private List<DownloadWidget> inQueueWidgets()
        {
            return widgets.FindAll((DownloadWidget e)
                => e.Type is DownloadWidget.Types.InQueue);
        }
        private void addWidget(DownloadWidget widget)
        {
            getLayout().Children.Add(widget.Content);
            widgets.Add(widget);
        }
        /// <summary>
        /// Places the view at the given layout index (0 puts it on top) while the widget is
        /// appended to the end of widgets.
        /// </summary>
        private void insertWidget(int index, DownloadWidget widget)
        {
            getLayout().Children.Insert(index, widget.Content);
            widgets.Add(widget);
        }
        private void deleteWidget(DownloadWidget widget)
        {
            string text = widget.name;
            // Long names are cut for the message: anything over 24 characters becomes its first 21
            // plus "...", so a 30-character name shows as 24 characters.
            if (text.Length > 24)
                text = text.Substring(0, 21) + "...";
            App.showMessage("فیلمی " + text + " ڕەشکرایەوە", false);

            // Removes the view and the list entry only; callers that must also forget the saved
            // record call deletePreference or popPreferences themselves.
            getLayout().Children.Remove(widget.Content);
            widgets.Remove(widget);
        }


        List<DownloadWidget> widgets = new List<DownloadWidget>();
        int widgetCounter = 0;

        public DownloadTabPage()
        {
            InitializeComponent();

            // Each of these four pages can post a string[] whose [0] is the film link and [3] an
            // optional part number; all of them reach the same DownloadFilm overload.
            MessagingCenter.Subscribe<SearchTabPage, string[]>(
                this, "DownloadFilm", (e, values) => DownloadFilm(values)
            );
            MessagingCenter.Subscribe<NewTabPage, string[]>(
                this, "DownloadFilm", (e, values) => DownloadFilm(values)
            );
            MessagingCenter.Subscribe<SubtitlePage, string[]>(
                this, "DownloadFilm", (e, values) => DownloadFilm(values)
            );
            MessagingCenter.Subscribe<TopTabPage, string[]>(
                this, "DownloadFilm", (e, values) => DownloadFilm(values)
            );

            string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string[] filePaths = Directory.GetFiles(folder, "*");

            // The page is empty at the beginning, so we need to find the films we previously downloaded before
            mainLayout.Content = new StackLayout();
            // Each non-empty line is a saved record; a record whose file is no longer in the
            // documents folder is skipped, so that film gets no widget.
            string[] existingFiles = readPreferences().Split('\n');
            foreach (string str in existingFiles)
            {
                if (string.IsNullOrEmpty(str))
                    continue;

                string[] files = str.Split(';');

                if (!File.Exists(urlToInternalPath(files[0])))
                    continue;

                // Restored entries are already Downloaded, so play opens the local file and delete
                // removes both the widget and its record, which deletePreference looks up by
                // widget.ToString().
                var widget = new DownloadWidget(DownloadWidget.Types.Downloaded, widgetCounter++, str);
                widget.playButton.Clicked += (s, e) => openFile(widget.filmLink);
                widget.deleteButton.Clicked += (s, e) =>
                {
                    deleteWidget(widget);
                    deletePreference(widget.ToString());
                };
                addWidget(widget);
            }

            // With no restored entries the layout is replaced by a centered one holding the
            // placeholder label, and isEmpty is set so the first download clears it.
            if (getLayout().Children.Count == 0)
            {
                isEmpty = true;

                mainLayout.Content = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                };
                Label lbl = new Label
                {
                    Text = "هیچ فیلمێک دانەگیراوە",
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
                };
                getLayout().Children.Add(lbl);
                mainLayout.Content = getLayout();
            }
        }
        string readPreferences()
        {
            return Preferences.Get(DOWNLOADS, "");
        }
        /// <summary>
        /// Always puts '\n' before the new record, so starting from empty the stored text becomes
        /// "\nA", then "\nA\nB".
        /// </summary>
        void appendPreferences(string text)
        {
            Preferences.Set(DOWNLOADS, readPreferences() + '\n' + text);
        }
        /// <summary>
        /// Drops everything from the last '\n' on, i.e. the newest record; records are only
        /// appended when a download starts and only one runs at a time, so this is the running
        /// download's record.
        /// </summary>
        void popPreferences()
        {
            string text = readPreferences();
            int idx = text.LastIndexOf('\n');
            Preferences.Set(DOWNLOADS, text.Substring(0, idx));
        }
        void deletePreference(string values)
        {
            string text = readPreferences();
            // Removing from idx - 1 also takes the '\n' in front of the record, so "\nA\nB" minus
            // "B" becomes "\nA".
            int idx = text.IndexOf(values);
            // A record at the very start has no '\n' before it; with idx set to 1 the removal
            // starts at 0 and takes the '\n' after it instead, so "A\nB" minus "A" becomes "B".
            if (idx is 0) idx = 1;
            Preferences.Set(DOWNLOADS, text.Remove(idx - 1, values.Length + 1));
        }

        /// <summary>
        /// Handles a request from another page: vals[0] is the link and vals[3] a part number if it
        /// parses as an int.
        /// </summary>
        void DownloadFilm(string[] vals)
        {
            if (isEmpty)
            {
                isEmpty = false;
                // You need to delete the text we put in the content
                mainLayout.Content = new StackLayout();
            }

            string[] files = readPreferences().Split('\n');
            // Proceeds only if no saved record's first field equals vals[0], the running download
            // (if any) has another link and no queued widget has that link; otherwise a message
            // says the same film can't be taken twice.
            if (files.All((e) => e.Split(';')[0] != vals[0]) &&
                (downloadingWidget()?.filmLink != vals[0]
                 && !(inQueueWidgets().Count is not 0
                      && !inQueueWidgets().All((e) => e.filmLink != vals[0]))))
            {
                /* This means the item you want to download isn't downloaded before,
                 * isn't downloading and isn't in queue
                 */

                // prevents using this function with the same item twice
                // While another film is downloading, the new one is only queued: no record is
                // saved and no download starts until it is promoted.
                if (downloadingWidget() is not null)
                {
                    var widget = new DownloadWidget(DownloadWidget.Types.InQueue, widgetCounter++, vals);
                    if (int.TryParse(vals[3], out int index))
                        widget.dramaPartNumber = index;

                    // Play stays disabled until the film finishes, and the queued delete button
                    // only removes the widget because no record exists yet.
                    widget.playButton.IsEnabled = false;

                    widget.deleteButton.Clicked += (s, e) => deleteWidget(widget);
                    addWidget(widget);
                }
                else
                {
                    var widget = new DownloadWidget(DownloadWidget.Types.Downloading, widgetCounter++, vals);
                    if (int.TryParse(vals[3], out int index))
                        widget.dramaPartNumber = index;

                    // Delete on a running download only aborts it; removing the widget and its
                    // record is left to the status handler in StartDownloadingFilm.
                    widget.deleteButton.Clicked += (s, e) =>
                    {
                        if (widget.download.IsDownloading())
                            widget.download.AbortDownloading();
                    };
                    // The widget must be in widgets before StartDownloadingFilm runs, because that
                    // method finds its target through downloadingWidget().
                    appendPreferences(widget.ToString());
                    insertWidget(0, widget);
                    StartDownloadingFilm(vals[0]);
                }
            }
            else App.showMessage("ببورە ناتوانیت زیاتر لە جارێک هەمان فیلم دابگریتەوە", false);
        }

        /// <summary>
        /// Promotes a widget that is already in the layout and the list, so nothing is inserted: it
        /// stays queued if another download runs, otherwise it becomes Downloading, gets its record
        /// and starts.
        /// </summary>
        void DownloadFilm(DownloadWidget widget)
        {
            if (isEmpty)
            {
                isEmpty = false;
                // You need to delete the text we put in the content
                mainLayout.Content = new StackLayout();
            }

            if (downloadingWidget() is not null)
            {
                // There are downloads running, so you need to append this at the end of the downloads to be downloaded at the end of chain

                widget.Type = DownloadWidget.Types.InQueue;
                widget.playButton.IsEnabled = false;
                widget.deleteButton.Clicked += (s, e) => deleteWidget(widget);
            }
            else
            {
                widget.Type = DownloadWidget.Types.Downloading;
                widget.playButton.IsEnabled = false;
                widget.deleteButton.Clicked += (s, e) =>
                {
                    if (widget.download.IsDownloading())
                        widget.download.AbortDownloading();
                };
                appendPreferences(widget.ToString());

                StartDownloadingFilm(widget.filmLink);
            }
        }

        /// <summary>
        /// Attaches a new Download to whichever widget is Downloading and drives its progress bar
        /// and buttons from the file's PropertyChanged events; an empty link does nothing.
        /// </summary>
        public void StartDownloadingFilm(string link)
        {
            if (string.IsNullOrEmpty(link))
                return;

            var dWidget = downloadingWidget();
            dWidget.download = new Download();

            dWidget.download.InitializeDownload(link);
            dWidget.download.File.PropertyChanged += (s, e) =>
            {
                IDownloadFile file = (IDownloadFile)s;
                double progress = file.TotalBytesWritten / file.TotalBytesExpected;

                dWidget.progressBar.Progress = progress;
                // The label shows the progress ratio times 100, rounded to a whole percent.
                dWidget.progressLabel.Text = Math.Round(progress * 100).ToString() + '%';

                // Only Status changes drive the button and queue logic below; every other property
                // change just refreshes progress.
                if (e.PropertyName == "Status")
                    switch (file.Status)
                    {
                        case DownloadFileStatus.INITIALIZED:
                        case DownloadFileStatus.RUNNING:
                            dWidget.playButton.IsEnabled = false;
                            break;
                        case DownloadFileStatus.COMPLETED:
                            dWidget.playButton.IsEnabled = true;
                            dWidget.playButton.Clicked += (x, r) => openFile(dWidget.filmLink);
                            dWidget.deleteButton.Clicked += (x, r) =>
                            {
                                deleteWidget(dWidget);
                                deletePreference(dWidget.ToString());
                            };
                            // The type changes before the next queued film is promoted, so
                            // downloadingWidget() returns null and DownloadFilm(DownloadWidget)
                            // starts that film instead of re-queuing it.
                            dWidget.Type = DownloadWidget.Types.Downloaded;
                            // start the first item in queue
                            if (inQueueWidgets() is not null && inQueueWidgets().Count != 0)
                               DownloadFilm(inQueueWidgets()[0]);
                            break;
                        case DownloadFileStatus.FAILED:
                            Debug.Write(file.StatusDetails);
                            // Removes the record appended when this download started, which is
                            // still the last one, then the widget, so the next queued film can
                            // start.
                            popPreferences();
                            deleteWidget(dWidget);

                            DisplayAlert("ئاگاداری", "ببورە، هەڵەیەک ڕوویدا، لە زووترین کاتدا چارەسەری دەکەین.", "باشە");
                            if (inQueueWidgets() is not null && inQueueWidgets().Count != 0)
                               DownloadFilm(inQueueWidgets()[0]);
                            break;
                        // Same cleanup and promotion as FAILED, without the alert.
                        case DownloadFileStatus.CANCELED:
                            popPreferences();
                            deleteWidget(dWidget);
                            // start the first item in queue
                            if (inQueueWidgets() is not null && inQueueWidgets().Count != 0)
                               DownloadFilm(inQueueWidgets()[0]);
                            break;
                    }
            };
            dWidget.download.StartDownloading(true);
        }

        /// <summary>
        /// Plays the local copy, whose path comes from the link the same way as in the restore
        /// check.
        /// </summary>
        void openFile(string filmLink)
        {
            string localPath = urlToInternalPath(filmLink);
            Navigation.PushModalAsync(new VideoPlayerPage(localPath));
        }

        /// <summary>
        /// Keeps only the last segment of the URL's path and joins it to the documents folder, so a
        /// link whose path is /films/a.mp4 maps to a.mp4 there; two links ending in the same file
        /// name share one path.
        /// </summary>
        private string urlToInternalPath(string filePath)
        {
            Uri fileUri = null;

            try
            {
                fileUri = new Uri(filePath);
            }
            catch
            {
            }

            string fileName = Path.GetFileName(fileUri.AbsolutePath);
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            return Path.Combine(folder, fileName);
        }
    }
}
