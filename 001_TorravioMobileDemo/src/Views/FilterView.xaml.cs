/*
 * Lets the user pick up to four criteria and sends them back to the previous Shell page as one
 * escaped filter1 query value. The constructor binds the given ItemsViewModel and resets the
 * pickers, and the toolbar handler builds the string, sets the view model's poprve flag, then
 * navigates back.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Torravio.Mobile.Demo.ViewModels;

namespace Torravio.Mobile.Demo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FilterView : ContentPage
    {
        public string filter;
        int SelZnacka;
        public FilterView(ItemsViewModel model)
        {
            InitializeComponent();

            BindingContext = model;

            // Index 0 on each picker counts as no selection when the filter is built.
            PickerZnacka.SelectedIndex = SelZnacka;
            PickerKat.SelectedIndex = 0;
            PickerSir.SelectedIndex = 0;
            PickerVel.SelectedIndex = 0;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            
        }



        async Task ToolbarItem_Click()
        {
            filter = "";
            // Only pickers past index 0 contribute, and their item texts are joined with "&", so
            // brand "X" plus size "Y" gives "X&Y".
            if (PickerZnacka.SelectedIndex > 0)
            {
                filter = PickerZnacka.Items[PickerZnacka.SelectedIndex];
            }

            if (PickerKat.SelectedIndex > 0)
            {
                if (filter.Length > 0)
                {
                    filter += "&";
                }
                filter += PickerKat.Items[PickerKat.SelectedIndex];
            }

            if (PickerSir.SelectedIndex > 0)
            {
                if (filter.Length > 0)
                {
                    filter += "&";
                }
                filter += PickerSir.Items[PickerSir.SelectedIndex];
            }

            if (PickerVel.SelectedIndex > 0)
            {
                if (filter.Length > 0)
                {
                    filter += "&";
                }
                filter += PickerVel.Items[PickerVel.SelectedIndex];
            }

            if (filter != "")
            {
                // Escaping the whole string also encodes each "&", so "X&Y" is sent as "X%26Y" and
                // stays one query value.
                filter = Uri.EscapeDataString(filter);
            }
            SelZnacka = PickerZnacka.SelectedIndex;
            ((ItemsViewModel)BindingContext).poprve = true;
            await Shell.Current.GoToAsync(
                $"..?filter1={filter}"
                , true);

        }


        private async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            await ToolbarItem_Click();
        }

        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
        }
    }
}
