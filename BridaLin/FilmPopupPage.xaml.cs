using Rg.Plugins.Popup.Pages;

using Xamarin.Forms.Xaml;
using Xamarin.Forms;

namespace BridaLin
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FilmPopupPage : PopupPage
    {
        public FilmPopupPage(FilmWidget film)
        {
            InitializeComponent();
            // Black at 0.83 alpha dims the page behind the popup.
            BackgroundColor = new Color(0, 0, 0, 0.83);

            // The widget's popup layout is placed as a child of this page.
            MainLayout.Children.Add(film.PopupLayout);
        }
        public FilmPopupPage(DramaPartWidget dramaPart)
        {
            InitializeComponent();
            BackgroundColor = new Color(0, 0, 0, 0.83);

            MainLayout.Children.Add(dramaPart.PopupLayout);
        }

        // Invoked when the black background or the background area around your popup page is tapped
        protected override bool OnBackgroundClicked()
        {
            Navigation.PopModalAsync();
            // Returning false leaves closing to the popup library's own background handling.
            return false;
        }


        // Invoked when the hardware back button is pressed
        protected override bool OnBackButtonPressed()
        {

            Navigation.PopModalAsync();
            // True marks the back press as handled here, after the modal is popped.
            return true;
        }
    }
}
