/*
 * Shows one drama episode from a database row as a page, and builds one such page for each row of
 * a table. The constructor copies the row's columns into public fields and then fills the labels
 * and images from them. Clicked must be called with a host page to wire up the buttons. The image
 * opens a popup for this episode, and play opens a video player. Download records the download in
 * the database, then sends a "DownloadFilm" message with the link, image, name and number.
 */
using System;
using MySql.Data.MySqlClient;
using System.Data;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BridaLin
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DramaPartWidget : ContentPage
    {
        public ulong ID;
        public short number;
        public string dramaPartLink;
        public string imageLink;
        public string dramaName;
        public int seen;
        public int downloads;

        public DramaPartWidget(DataRow dramaPartsQuery)
        {
            InitializeComponent();

            // Columns are read by position and cast directly, so the row needs at least seven
            // columns in this order with exactly these runtime types, or a cast throws.
            var columns = dramaPartsQuery.ItemArray;
            ID = (ulong)columns[0];
            number = (short)columns[1];
            dramaPartLink = (string)columns[2];
            imageLink = (string)columns[3];
            dramaName = (string)columns[4];
            seen = (int)columns[5];
            downloads = (int)columns[6];
           
            fillUIWithData();
        }

        public static DramaPartWidget[] getDramaPartWidgets(DataTable table)
        {
            var widgets = new DramaPartWidget[table.Rows.Count];

            for (var a = 0; a < widgets.Length; a++)
            {
                widgets[a] = new DramaPartWidget(table.Rows[a]);
            }

            return widgets;
        }

        private void fillUIWithData()
        {
            cardNumberLabel.Text = dramaPartNumberLabel.Text = $"هەڵقەی {number}";
            dramaNameLabel.Text = dramaName;
            // Names longer than 22 characters are cut to 19 plus "...", so a 30-character name
            // shows as 22 characters.
            if (dramaName.Length > 22) dramaNameLabel.Text = $"{dramaName.Substring(0, 19)}...";
            imageWidget.Source = cardImageButton.Source = imageLink;
            DownloadLabel.Text = downloads.ToString();
            SeenLabel.Text = seen.ToString();
        }

        /// <summary>
        /// Each call adds another handler to every button, so calling it twice makes one tap open
        /// two pages.
        /// </summary>
        public void Clicked(Page pageContext)
        {
            cardImageButton.Clicked += (s, e) => {

                pageContext.Navigation.PushModalAsync(new FilmPopupPage(this));
            };

            playButton.Clicked += (s,e) => {
                pageContext.Navigation.PushModalAsync(new VideoPlayerPage(dramaPartLink,ID,true));
            };

            downloadButton.Clicked += async(s,e) => {
               
                App.showMessage("داگرتن ...",false);

                var con = db.getConnection();
                try
                {
                    await db.TryConnect(con);
                    await db.AddDramaPartDownload(con, ID);
                }
                catch (Exception ex)
                {
                    db._Err(ex);
                    await pageContext.DisplayAlert("ئاگاداری", "ببورە هەڵەیەک ڕوویدا لە، زووترین کاتدا چارەسەر دەکرێت.", "باشە");
                    // On failure the download message is never sent, though the connection is
                    // still closed by finally.
                    return;
                }
                finally
                {
                    con.Close();
                }

                // This cast throws unless the host page is a SearchTabPage.
                MessagingCenter.Send((SearchTabPage)pageContext, "DownloadFilm", new string[] { dramaPartLink, imageLink,dramaName,number.ToString()});
            };
        }

    }
}
