/*
 * Builds a page for each row of a drama data table by reading six columns by position into public
 * fields, then copying them into the XAML labels and image. getDramaWidgets turns a whole table
 * into one page per row, in row order. Clicked takes a host page and makes taps on the layout or
 * the image push a search page for this drama.
 */
using System;
using System.Data;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BridaLin
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DramaWidget : ContentPage
    {
        public UInt64 ID;
        public string imageLink;
        public string dramaName;
        public string language;
        public DateTime date;
        public string description;

        public DramaWidget(DataRow dramasQuery)
        {
            InitializeComponent();
            // Columns are read by index (0 ID, 1 name, 2 image link, 3 language, 4 date, 5
            // description). Each cast throws InvalidCastException when a cell holds another type,
            // such as DBNull.
            var elements              = dramasQuery.ItemArray;
            ID             = (UInt64)(elements[0]);
            dramaName      = (string)elements[1];
            imageLink      = (string)elements[2];
            language       = (string)elements[3];
            date           = (DateTime)elements[4];
            description    = (string)elements[5];

            // This runs last because it reads both the fields set above and the controls created
            // by InitializeComponent.
            fillUIWithData();
        }
        private void fillUIWithData()
        {
            dramaNameLabel.Text  = dramaName;
            imageWidget.Source   = imageLink;
            languageLabel.Text   = language;
            // The short date format follows the current culture.
            dateLabel.Text       = date.ToShortDateString();
            descriptionLabel.Text= description;
        }
        
        static public DramaWidget[] getDramaWidgets (DataTable table)
        {
            // An empty table gives an empty array.
            DramaWidget[] widgets = new DramaWidget[table.Rows.Count];
            for (int i = 0; i < widgets.Length; i++)
                widgets[i] = new DramaWidget(table.Rows[i]);
            return widgets;
        }
        public void Clicked (Page pageContext)
        {
            var gesture = new TapGestureRecognizer();
            gesture.Tapped += delegate (object s, EventArgs e)
            {
                pageContext.Navigation.PushAsync(new SearchTabPage(ID,dramaName));
            };
            // Each call adds another recognizer and another handler, so calling Clicked twice
            // pushes two pages per tap.
            ViewLayout.Content.GestureRecognizers.Add(gesture);
            imageWidget.Clicked += delegate (object s, EventArgs e)
            {
                pageContext.Navigation.PushAsync(new SearchTabPage(ID,dramaName));
            };

        }
    }
}
