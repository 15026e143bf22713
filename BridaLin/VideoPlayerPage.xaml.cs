/*
 * Plays a video either from a URL or from a local file path. Opening a URL also records a view of
 * the film or drama part in the database on a background task that closes its connection in all
 * cases. Both constructors converge on InitializeOtherProperties. That method shows a loading
 * indicator until the player reports Prepared and routes failures to an alert that closes the
 * modal page. Through the "Slept" and "Awake" messages it saves the playback position and seeks
 * back to it at the next Prepared state.
 */
using System;
using System.Threading.Tasks;
using Octane.Xamarin.Forms.VideoPlayer;
using Octane.Xamarin.Forms.VideoPlayer.Events;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace BridaLin
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VideoPlayerPage : ContentPage
    {
        /// <summary>
        /// Static, so shared by every instance; whole seconds captured on "Slept".
        /// </summary>
        static int videoPosition;
        /// <summary>
        /// Set on "Awake" and cleared once the next Prepared state performs the seek.
        /// </summary>
        static bool seekVideo;
        public VideoPlayerPage(string source, ulong ID, bool isDramaPart)
        {
            InitializeComponent();
            // The view is recorded without being awaited, so the page builds and playback starts
            // at once.
            Task.Run(async () => {
                var con = db.getConnection();
                try
                {
                    await db.TryConnect(con);
                    if (isDramaPart)
                        await db.AddDramaPartSeen(con, ID);
                    else
                        await db.AddFilmSeen(con, ID);
                }
                finally
                {
                    con.Close();
                }
            });
            InitializeOtherProperties(VideoSource.FromUri(source));
        }
        public VideoPlayerPage(string filePath)
        {
            InitializeComponent();
            // Opening a local file records no view.
            InitializeOtherProperties(filePath);
        }
        void InitializeOtherProperties(VideoSource source)
        {
            videoPlayerWidget.Failed += VideoPlayerWidget_Failed;
            videoPlayerWidget.PlayerStateChanged += (s, e) => {
                if (e.CurrentState == Octane.Xamarin.Forms.VideoPlayer.Constants.PlayerState.Prepared)
                {
                    App.hideLoading();
                    if(seekVideo)
                    {
                        // Example: sleeping at 75.8 seconds stores 75 because the cast truncates,
                        // and waking seeks to 75.
                        videoPlayerWidget.Seek(videoPosition);
                        seekVideo = false;
                    }
                }
            };
            // A null source goes straight to the failure path, which hides loading and leaves the
            // page.
            if (source == null)
                VideoPlayerWidget_Failed(null, null);
            else
            {
                // The subscriptions are never removed, so they stay registered with this
                // page as subscriber.
                MessagingCenter.Subscribe<App>(this, "Slept", (App sender) => videoPosition = (int)videoPlayerWidget.CurrentTime.TotalSeconds);
                MessagingCenter.Subscribe<App>(this, "Awake", (App sender) => seekVideo = true);
                App.showLoading("");
                videoPlayerWidget.Source = source;
                videoPlayerWidget.Play();
            }
        }

        void VideoPlayerWidget_Failed(object sender, VideoPlayerErrorEventArgs e)
        {
            App.hideLoading();
            DisplayAlert("ئاگاداری", "ببورە لە کردنەوەی فایلەکەدا هەڵەیەک ڕوویدا.", "باشە");
            Navigation.PopModalAsync();
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Landscape is allowed only while this page is visible; leaving sends the opposite
            // message.
            MessagingCenter.Send(this, "allowLandScapePortrait");
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            MessagingCenter.Send(this, "preventLandScape");
        }
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Fill options are reapplied after every size change, such as a rotation.
            videoPlayerWidget.HorizontalOptions = LayoutOptions.FillAndExpand;
            videoPlayerWidget.VerticalOptions = LayoutOptions.FillAndExpand;
        }
    }
}
