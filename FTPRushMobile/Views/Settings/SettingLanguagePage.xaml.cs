/*
 * A popup lets the user pick the interface language from Options.LangList; on Done it closes,
 * loads and saves the choice, then refreshes the root and settings pages' texts.
 */
namespace FTPRushMobile.Views
{
    using System;
    using System.CodeDom.Compiler;
    using Rg.Plugins.Popup.Pages;
    using Rg.Plugins.Popup.Services;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    using FTPRushCore.Settings;

    [XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class SettingLanguagePage : PopupPage
    {
        public SettingLanguagePage ()
        {
            this.InitializeComponent ();

            // Texts are set from the current language first, and the picker starts on that
            // language; IndexOf gives -1 if it is not in the list, leaving nothing selected.
            this.SetLanguage ();

            foreach ( string l in Options.LangList )
            {
                this.PickerLanguage.Items.Add ( l );
            }
            this.PickerLanguage.SelectedIndex = Options.LangList.IndexOf ( Options.Setting.Lang );

        }
        
        public async void OnDoneClicked(object sender, EventArgs args)
        {
            await PopupNavigation.Instance.PopAsync(true);
            // Loading comes before saving and the page refreshes, so they see the new language.
            Options.LoadLang ( Options.LangList [this.PickerLanguage.SelectedIndex] );
            Options.Save ();
            App.m_rootPage.SetLanguage ();
            SettingPage.Instance ().LoadValue ();
        }
        
        protected override bool OnBackButtonPressed()
        {
            // Return true if you don't want to close this popup page when a back button is pressed
            return true;
        }
        
        public  void SetLanguage()
        {
            this.LabelLanguage.Text = Options.Lang [ L.LanguageText ];
            this.ButtonOK.Text = Options.Lang [ L.SelectText ];
        }
    }
}
