/*
 * Code-behind for a page that sets up a web link for the file name it is given, showing or hiding
 * groups of layouts for password, limit and expiry settings. The constructor hides every option
 * row and detail control, then calls GetWebLinkStatus. After that, each toggle handler shows or
 * hides its own section, and the main toggle also changes the OK button's label.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRushMobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WebLinkPage : ContentPage
    {
        /// <summary>
        /// Set once from the constructor argument.
        /// </summary>
        private string FileName;
        public WebLinkPage(string filename)
        {
            InitializeComponent();
            FileName = filename;
            // Option rows and their detail controls are hidden separately, so showing a row does
            // not show its detail controls; those wait for their own toggles.
            PassLayout.IsVisible = false;
            LimitLayout.IsVisible = false;
            ExpireLayout.IsVisible = false;

            PassLayoutControl.IsVisible = false;
            LimitLayoutControl.IsVisible = false;
            DatePickerLayout.IsVisible = false;
            TimePickerLayout.IsVisible = false;
            // Runs after everything is hidden, so anything it changes applies on top of that
            // hidden starting state.
            GetWebLinkStatus();
        }

        public async void OnShareButtonClicked(object sender, EventArgs eventArgs)
        {
            
        }


        public async void OnEnableWebLinkToggle(object sender, ToggledEventArgs eventArgs)
        {
            if (eventArgs.Value)
            {
                PassLayout.IsVisible = true;
                LimitLayout.IsVisible = true;
                ExpireLayout.IsVisible = true;
                // The button reads Next while the options are shown and OK when the web link is
                // switched off.
                OKButton.Text = "Next";
            }
            else
            {
                PassLayout.IsVisible = false;
                LimitLayout.IsVisible = false;
                ExpireLayout.IsVisible = false;
                OKButton.Text = "OK";
            }
        }

        private void OnEnableExpireToggle(object sender, ToggledEventArgs eventArgs)
        {
            // The date and time pickers are always shown or hidden together.
            if (eventArgs.Value)
            {
                DatePickerLayout.IsVisible = true;
                TimePickerLayout.IsVisible = true;
            }
            else
            {
                DatePickerLayout.IsVisible = false;
                TimePickerLayout.IsVisible = false;
            }
        }

        private void OnEnablePasswordToggle(object sender, ToggledEventArgs eventArgs)
        {
            if (eventArgs.Value)
            {
                PassLayoutControl.IsVisible = true;
            }
            else
            {
                PassLayoutControl.IsVisible = false;
            }
        }

        private void OnEnableLimitToggle(object sender, ToggledEventArgs eventArgs)
        {
            if (eventArgs.Value)
            {
                LimitLayoutControl.IsVisible = true;
            }
            else
            {
                LimitLayoutControl.IsVisible = false;
            }
        }

        private async void GetWebLinkStatus()
        {
        }

        public void OnDateEntryClicked(object sender, EventArgs args)
        {

        }

        void DatePicker_DateSelected(object sender, DateChangedEventArgs e)
        {

        }

    }
}
