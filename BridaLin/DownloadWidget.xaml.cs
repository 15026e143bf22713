using Plugin.DownloadManager;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BridaLin
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DownloadWidget : ContentPage
    {
        #region Enums
        /// <summary>
        /// Types of widgets
        /// </summary>
        public enum Types
        {
            /// <summary>
            /// Downloading
            /// </summary>
            Downloading,

            /// <summary>
            /// in queue
            /// </summary>
            InQueue,

            /// <summary>
            /// Downloaded
            /// </summary>
            Downloaded
        }
        #endregion

        #region Attributes
        /// <summary>
        /// State of this widget
        /// </summary>
        private Types currentType;

        /// <summary>
        /// link of the file
        /// </summary>
        public string filmLink;

        /// <summary>
        /// link of the image
        /// </summary>
        public string imgLink;

        /// <summary>
        /// name of this film or serie
        /// </summary>
        public string name;

        /// <summary>
        /// serie part
        /// </summary>
        private int dramaPartNum;

        /// <summary>
        /// current download
        /// </summary>
        public Download download;
        #endregion

        #region Properties
        /// <summary>
        /// State of this widget (Types)
        /// </summary>
        public Types Type
        {
            get => currentType;
            set
            {
                string state = "ئامادەیە";
                // The progress text is reset first, so only Downloaded shows 100%. The other
                // states leave progressBar as it was.
                progressLabel.Text = "0%";
                if (value == Types.Downloading)
                    state = "داگرتن ...";
                else if (value == Types.InQueue)
                    state = "لەنۆرەدایە ...";
                else
                {
                    progressLabel.Text = "100%";
                    progressBar.Progress = 1;
                }

                stateLabel.Text = state;
                currentType = value;

                OnPropertyChanged("stateLabel");
                OnPropertyChanged("progressLabel");
            }
        }

        /// <summary>
        /// serie part
        /// </summary>
        public int dramaPartNumber
        {
            get => dramaPartNum;
            set
            {
                dramaPartNum = value;
                dramaPartNumberLabel.Text = $"هەڵقەی {value}";
                // Any assigned value shows the label, including zero.
                dramaPartNumberLabel.IsVisible = true;
            }
        }
        #endregion

        public override string ToString()
        {
            // Zero means no part number. The label text is saved after a newline inside the
            // encoded name.
            if(dramaPartNumber != 0)
                return filmLink + ";" + imgLink + ";" + convertToBytes(name + "\n" + dramaPartNumberLabel.Text);
            return filmLink + ";" + imgLink + ";" + convertToBytes(name);
        }

        /// <summary>
        /// Initialize component
        /// </summary>
        /// <param name="type">Widget type</param>
        /// <param name="ID">Property to view in the task list</param>
        /// <param name="values">Values</param>
        public DownloadWidget(Types type, int ID, string values)
        {
            InitializeComponent();

            // Expects at least three fields: film link, image link, encoded name. Fewer fields
            // throw outside any catch, and a ';' inside either link shifts the fields.
            string[] information = values.Split(';');

            this.ID.Text = ID.ToString();
            // Set through the property so the state and progress labels match the type from the
            // start.
            this.Type = type;
            filmLink = information[0];
            imgLink = information[1];
            // When a part number was saved, the decoded name keeps the part label text after a
            // newline, and dramaPartNumber is not restored.
            name = convertFromBytes(information[2]);

            imageWidget.Source = imgLink;
            nameLabel.Text = name;
        }

        /// <summary>
        /// Initialize component
        /// </summary>
        /// <param name="type">Widget type</param>
        /// <param name="ID">Property to view in the task list</param>
        /// <param name="values">Values</param>
        public DownloadWidget(Types type, int ID, string[] values)
        {
            InitializeComponent();

            this.ID.Text = ID.ToString();
            this.Type = type;
            filmLink = values[0];
            imgLink = values[1];
            // The name is used as given, without decoding.
            name = values[2];

            imageWidget.Source = imgLink;
            nameLabel.Text = name;
        }

        #region Helpers
        /// <summary>
        /// Encode the text
        /// </summary>
        /// <param name="text">to encode</param>
        /// <returns>comma separated UTF-8 byte values</returns>
        private string convertToBytes(string text)
        {
            try
            {
                string bytesText = "";
                // The bytes are written in decimal and joined by commas, so a ';' in the name
                // cannot clash with the separators ToString uses.
                var bytes = Encoding.UTF8.GetBytes(text);

                foreach (var b in bytes)
                {
                    bytesText += b.ToString() + ",";
                }
                // Drops the trailing comma, so "Aé" gives bytes 65,195,169 and returns
                // "65,195,169". Empty text leaves nothing to trim, so the call fails and lands in
                // the catch, which returns "".
                return bytesText.Remove(bytesText.Length - 1);
            }
            catch
            {
                DisplayAlert("ئاگاداری", "ببورە هەڵەیەک ڕوویدا لە داگرتنی فایلەکەدا تکایە دایبگرەوە و دووبارەی بکەوە", "باشە");
                return "";
            }
        }

        /// <summary>
        /// Decode comma separated UTF-8 byte values
        /// </summary>
        /// <param name="bytesString"></param>
        /// <returns>text</returns>
        private string convertFromBytes(string bytesString)
        {
            try
            {
                var bytes = new List<byte>();
                foreach (var field in bytesString.Split(','))
                {
                    // Each field must parse as 0 to 255. An empty field or any other text fails,
                    // shows the alert and returns "" for the whole name.
                    bytes.Add(byte.Parse(field));
                }
                return new string(Encoding.UTF8.GetChars(bytes.ToArray()));
            }
            catch
            {
                DisplayAlert("ئاگاداری", "ببورە هەڵەیەک ڕوویدا لە کردنەوەی فایلەکەدا تکایە دایبگرەوە و دووبارەی بکەوە", "باشە");
                return "";
            }
        }
        #endregion
    }
}
