// Stand-in for Rg.Plugins.Popup (not served here): the popup page base class that
// FilmPopupPage.xaml derives from. The host delivers a tap on the dimmed background.
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        /// <summary>A tap on the background: true from the handler closes the popup.</summary>
        public void SendBackgroundClicked()
        {
            if (OnBackgroundClicked())
                Navigation.PopModalAsync();
        }

        protected virtual bool OnBackgroundClicked() => true;
    }
}
