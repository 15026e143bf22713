/*
 * Lets the user pick a default film type from three fixed entries and stores the chosen index
 * under the public "default_type" preference, where other code can read it.
 */
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BridaLin
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        public static readonly string DEFAULT_TYPE = "default_type";
        List<string> pickerItems;
        public SettingsPage()
        {
            InitializeComponent();

            pickerItems = new List<string>();
            pickerItems.Add("فیلمی دۆبلاژکراو");
            pickerItems.Add("فیلمی ژێرنوسکراو");
            pickerItems.Add("دراما");

            defaultTypePicker.ItemsSource = pickerItems;

            // On first run nothing is stored, so index 0 is selected and saved; after that the
            // saved index is restored.
            if (Preferences.ContainsKey(DEFAULT_TYPE))
            {
                defaultTypePicker.SelectedIndex = Preferences.Get(DEFAULT_TYPE, 0);
            }
            else
            {
                defaultTypePicker.SelectedIndex = 0;
                Preferences.Set(DEFAULT_TYPE, 0);
            }

        }

        private void Picker_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Each change is saved at once as the picker's index, 0 to 2.
            Preferences.Set(DEFAULT_TYPE, defaultTypePicker.SelectedIndex);
        }
    }
}
