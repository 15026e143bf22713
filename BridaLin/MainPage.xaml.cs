/*
 * Builds the app's main tabbed page: it opens on the tab chosen in settings, and its menu handlers
 * open settings, an about alert or a search page for the current tab. The static helpers place
 * film, drama part and drama widgets into a layout that the calling page passes in, and
 * notReachedEnd tells a scroll view's owner whether it is still short of the bottom.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace BridaLin
{

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : TabbedPage{

        public MainPage(){
            InitializeComponent();
            // A fresh enumerator sits before the first child, so after k MoveNext calls Current is
            // the child at index k-1.
            IEnumerator<Page> children = this.Children.GetEnumerator();
            int defaultPageIdx = Preferences.Get(SettingsPage.DEFAULT_TYPE, 0);
            // The loop runs 4 - defaultPageIdx times, so the stored index counts backward: 0
            // selects the fourth child (index 3) and 3 selects the first.
            for (int i=4;i>defaultPageIdx;i--) {
                children.MoveNext();
            }
            CurrentPage = children.Current;
        }

        private void MenuItemSettings_Clicked(object sender, EventArgs e){
            Navigation.PushAsync(new SettingsPage());
        }

        private void MenuItemInfo_Clicked(object sender, EventArgs e){
            DisplayAlert("دەربارەی",
                "ئەم پڕۆژەیە بۆ خزمەتکردنی گەلی کورد دروستکراوە بۆ ئاسانکاری دەستکەوتنی هەموو جۆرە فیلمەکان لە ناو مۆبایل، بەڵام بە داخەوە جارێ بۆ دیڤایزی (ئای ئۆ ئێس) دروست نەکراوە چاوەڕوانبن ئینشائەڵا لە وەچانی داهاتودا بۆ دیڤایزەکانی (ئای ئۆ ئێس)یش دەخەینە گەڕ، هیوادارین سودمان هەبوبێت ئەگەر کەمیش بێت، هەر کێشەیەکیش هەبوو تکایە ئاگادارمان بکەنەوە لەڕێی ئەم ئیمەیڵەوە وە هەروەها ئەتوانن بینەری تازەترین گۆڕانکاریەکانی ئەپەکە ببن لە ڕێی ئەم ئینستایەوە :-  \n Email:- support@filmapp.example \n Instragram:- film.app.example",
               "باشە");
        }

        private void MenuItemSearch_Clicked(object sender, EventArgs e) {
            // The root of the navigation stack is the tabbed page, and the current tab's ToString
            // gives a dotted type name, so element 1 is its class name, e.g. "SubtitlePage".
            string s = ((TabbedPage)Navigation.NavigationStack[0]).CurrentPage.ToString().Split('.')[1];
            // The dubbed tab searches the dubbed list, subtitles and dramas their own.
            SearchTabPage.ParentPages page = SearchTabPage.ParentPages.Doblaj;
            if (s == "SubtitlePage") page = SearchTabPage.ParentPages.Subtitle;
            else if (s == "TopTabPage") page = SearchTabPage.ParentPages.Drama;
            else if (s == "DownloadTabPage") {
                // The downloads tab has no search target, so the user is told to use the search
                // button of the section they want and no page opens.
                DisplayAlert("ئاگاداری", "تکایە لەسەر ئەو بەشە دوگمەی گەڕان دابگرە، کە دەتەوێت بگەڕێیت تیایدا", "باشە");
                return;
            }
            Navigation.PushAsync(new SearchTabPage(page));
        }

        public static void showFilms(FilmWidget[] films, StackLayout layout, ContentPage ctx) {
            // A failed query gives null, which shows nothing.
            if (films == null) return;
            List<Grid> rows = new List<Grid>();
            for (int i=0;i<films.Length;i++){
                films[i].Clicked(ctx);
                // Integer and floating halves are equal only for even i, so even items start a new
                // row and odd items fill its second column.
                if (i/2 == i/2.0) {
                    Grid row = new Grid();
                    films[i].ViewLayout.Margin = new Thickness(2, 1, 0.25, 0);
                    row.Children.Add(films[i].ViewLayout, 0, 0);
                    // An empty placeholder fills column 1, so a lone last item still gets only
                    // half the width.
                    row.Children.AddHorizontal(new StackLayout());
                    rows.Add(row);
                    layout.Children.Add(row);
                } else {
                    // Odd item i belongs to row (i-1)/2, e.g. i=3 goes into row 1, and its
                    // placeholder at child index 1 is removed before the item takes that column.
                    rows[(i-1)/2].Children.RemoveAt(1);
                    films[i].ViewLayout.Margin = new Thickness(0.25, 1, 2, 0);
                    rows[(i-1)/2].Children.Add(films[i].ViewLayout, 1, 0);
                }
            }
        }

        public static void showDramaParts(DramaPartWidget[] dramaParts, StackLayout layout, ContentPage ctx) {
            if (dramaParts == null) return;
            List<Grid> rows = new List<Grid>();
            for (int i = 0; i < dramaParts.Length; i++) {
                dramaParts[i].Clicked(ctx);
                // Same two-column pairing as showFilms, with the outer margin 2 and the inner
                // margin 0.25.
                if (i / 2 == i / 2.0) {
                    Grid row = new Grid();
                    dramaParts[i].ViewLayout.Margin = new Thickness(2, 1, 0.25, 0);
                    row.Children.Add(dramaParts[i].ViewLayout, 0, 0);
                    row.Children.AddHorizontal(new StackLayout());
                    rows.Add(row);
                    layout.Children.Add(row);
                }
                else {
                    rows[(i - 1) / 2].Children.RemoveAt(1);
                    dramaParts[i].ViewLayout.Margin = new Thickness(0.25, 1, 2, 0);
                    rows[(i - 1) / 2].Children.Add(dramaParts[i].ViewLayout, 1, 0);
                }
            }
        }

        public static void showDramas(DramaWidget[] dramas, StackLayout layout, ContentPage ctx) {
            if (dramas == null) return;
            // Dramas are stacked one per row, with a margin of 2 on every side.
            foreach(DramaWidget drama in dramas) {
                drama.Clicked(ctx);
                drama.ViewLayout.Margin = new Thickness(2);
                layout.Children.Add(drama.ViewLayout);
            }
        }

        public static bool notReachedEnd(ScrollView view) { 
            double offset = view.ScrollY;
            // The largest ScrollY is the content height minus the visible height, e.g. 2000 - 800
            // = 1200.
            double maxOffset = view.ContentSize.Height - view.Height;

            int theErrorFactor = 100;

            // True while the view is more than 100 units above the bottom, so with the numbers
            // above it turns false once ScrollY reaches 1100.
            return offset < (maxOffset - theErrorFactor);
        }
    }

}
