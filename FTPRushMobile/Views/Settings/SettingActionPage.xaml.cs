/*
 * A popup that shows three localized action choices, preselects the saved default action type, and
 * on Done closes, stores the choice, saves the options and refreshes the settings page.
 */
using System;
using FTPRushCore.Settings;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace FTPRushMobile.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SettingActionPage : PopupPage
	{
	    public SettingActionPage()
		{
			InitializeComponent ();
		    SetLanguage();
		    PickerAction.Items.Add(Options.Lang[L.Donotswitch]);
		    PickerAction.Items.Add(Options.Lang[L.BecomeAJob]);
		    PickerAction.Items.Add(Options.Lang[L.BecomeAReceiver]);
		    // The picker index and ActionType are cast to each other, so the item order above must
		    // follow the enum's numeric values.
		    PickerAction.SelectedIndex = (int) Options.Setting.DefaultActionType;
		}

	    public async void OnDoneClicked(object sender, EventArgs args)
	    {

            await PopupNavigation.Instance.PopAsync(true);
	        Options.Setting.DefaultActionType = (ActionType) PickerAction.SelectedIndex;
            Options.Save();

            // Reloads the settings page so it shows the newly saved action.
            SettingPage.Instance().LoadValue();


        }

	    protected override bool OnBackButtonPressed()
	    {
	        // Returning true swallows the back button, so only Done closes this popup.
	        return true;
	    }

	    public void SetLanguage()
	    {
	        LabelAction.Text = Options.Lang[L.Action];
	        ButtonOK.Text = Options.Lang[L.OK];
	    }
	}
}
