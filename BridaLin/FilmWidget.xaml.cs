/*
 * Builds a film card page from one database row: the constructor copies the row's columns into
 * public fields and then fills the labels and images from them. getFilmWidgets makes one card per
 * table row, in row order. Clicked must be called with the hosting page to wire up the card's
 * buttons. The download button first records the download on the server, then sends the film's
 * links and name to the downloads tab through MessagingCenter.
 */
using System;
using System.Data;
using System.Data.Common;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BridaLin
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FilmWidget : ContentPage
    {
        public ulong ID;
        public string filmLink, imageLink, filmName, category, language;
        public DateTime date;
        public TimeSpan time;
        public float size;
        public bool isDoblaj, isDrama, isSorany;
        public string subtitle, quality;
        public decimal rate;
        public int seen;
        public string description;

        public FilmWidget(DataRow filmsQuery)
        {
            InitializeComponent();

            // Get film's datas
            object[] datas = filmsQuery.ItemArray;
            // Columns are read by position, so the query must return these 17 datas in this
            // order and with these exact types.
            ID = (ulong)datas[0];
            filmLink = (string)datas[1];
            imageLink = (string)datas[2];
            filmName = (string)datas[3];
            category = (string)datas[4];
            language = (string)datas[5];
            date = (DateTime)datas[6];
            time = (TimeSpan)datas[7];
            size = (float)datas[8];
            isDoblaj = (bool)datas[9];

            // Only datas 10 and 11 accept NULL, which is read as false; a NULL in any other
            // column makes its cast throw.
            if (datas[10] == DBNull.Value)
                isDrama = false;
            else isDrama = (bool)datas[10];

            if (datas[11] == DBNull.Value)
                isSorany = false;
            else isSorany = (bool)datas[11];

            subtitle = (string)datas[12];
            quality = (string)datas[13];
            rate = (decimal)datas[14];
            seen = (int)datas[15];
            description = (string)datas[16];

            fillUIWithData();
        }
        /// <summary>
        /// Returns an empty array for a table with no rows; a row that fails any cast throws from
        /// the constructor and stops the whole batch.
        /// </summary>
        public static FilmWidget[] getFilmWidgets(DataTable table)
        {
            FilmWidget[] tab = new FilmWidget[table.Rows.Count];

            for (int i = 0; i < tab.Length; i++)
            {
                tab[i] = new FilmWidget(table.Rows[i]);
            }
            return tab;
        }
        void fillUIWithData()
        {
            filmNameLabel.Text = cardNameLabel.Text = filmName;

            // The card title is cut to its first 19 characters plus "...", so it shows at most 22
            // characters. For example, a 25-character name becomes 19 characters and the ellipsis.
            // The large label keeps the full name.
            if(filmName.Length > 22)
                cardNameLabel.Text = filmName.Substring(0, 19) + "...";

            imageWidget.Source = cardImageButton.Source = imageLink;

            CategoryLabel.Text = category;
            TimeLabel.Text = time.ToString();

            // Values of 1000 or more are shown in thousands with one decimal, rounding halves away
            // from zero. For example, 1250 becomes 1.25 and then "1.3K", while 999 prints as is.
            RateLabel.Text = rate < 1000 ? rate.ToString() :
                Math.Round((double)rate / 1000, 1, MidpointRounding.AwayFromZero) + "K";

            SeenLabel.Text = seen < 1000 ? seen.ToString() :
                Math.Round((double)seen / 1000, 1, MidpointRounding.AwayFromZero) + "K";
        }

        /// <summary>
        /// Handlers are added, not replaced, so calling this twice on the same card opens two pages
        /// per tap. The given page is captured for navigation and for the alert.
        /// </summary>
        public void Clicked(Page pageContext)
        {
            cardImageButton.Clicked += (s, e) => {
                // The push is not awaited, and the popup receives this card itself.
                pageContext.Navigation.PushModalAsync(new FilmPopupPage(this));
            };
            playButton.Clicked += (s, e) => {
                pageContext.Navigation.PushModalAsync(new VideoPlayerPage(filmLink, ID, false));
            };
            downloadButton.Clicked += async (s, e) => {
                // The message is shown before the network call, so it appears even if registration
                // fails.
                App.showMessage("داگرتن ...", false);

                // Register download at Internet
                var con = db.getConnection();
                // The download is recorded on the server before the tab is asked to fetch the
                // file, and a failure here stops the request with an alert.
                try
                {
                    await db.TryConnect(con);
                    await db.AddFilmDownload(con, ID);
                }
                catch (Exception ex)
                {
                    db._Err(ex);
                    await pageContext.DisplayAlert("ئاگاداری", "ببورە هەڵەیەک ڕوویدا لە، زووترین کاتدا چارەسەر دەکرێت.", "باشە");
                    return;
                }
                finally
                {
                    // Runs after the early return in the catch too, so the connection is closed on
                    // both paths.
                    con.Close();
                }

                // Sent with the page's own type, which the downloads tab subscribes to.
                if (pageContext is NewTabPage newTabPage)
                    MessagingCenter.Send(newTabPage, "DownloadFilm", new string[] { filmLink, imageLink, filmName, "" });
                else if (pageContext is SubtitlePage subtitlePage)
                    MessagingCenter.Send(subtitlePage, "DownloadFilm", new string[] { filmLink, imageLink, filmName, "" });
                else if (pageContext is SearchTabPage searchTabPage)
                    MessagingCenter.Send(searchTabPage, "DownloadFilm", new string[] { filmLink, imageLink, filmName, "" });
            };
        }
    }
}
