using System;
using Xamarin.Forms;

namespace Torravio.Mobile.Demo.ViewModels
{
    public class LoginViewModel : BaseViewModel
    {
        public Command LoginCommand { get; }
        public LoginViewModel()
        {
            LoginCommand = new Command(OnLoginClicked);
        }
        /// <summary>
        /// Goes to AboutPage as a new root; no credentials are checked first.
        /// </summary>
        private async void OnLoginClicked(object obj)
        {
            // Prefixing with `//` switches to a different navigation stack instead of pushing to the active one
            await Shell.Current.GoToAsync("//AboutPage");
        }
    }
}
