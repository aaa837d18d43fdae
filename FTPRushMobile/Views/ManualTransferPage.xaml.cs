/*
 * A popup dialog asks for a file name, a queue option and an optional save-as name, and reports
 * the outcome through a TaskCompletionSource. A caller shows the page and awaits TCS.Task. OK,
 * Cancel or the back button pops the page and sets the result once, guarded by _closing. True
 * means OK was pressed with a non-empty file name and, if save-as is checked, a non-empty new
 * name; the caller then reads the entered values from the properties.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FTPRushMobile.Converter;
using Rg.Plugins.Popup.Animations;
using FTPRushCore.Settings;
using Rg.Plugins.Popup.Services;


namespace FTPRushMobile.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ManualTransferPage : Rg.Plugins.Popup.Pages.PopupPage
	{
        public TaskCompletionSource<bool> TCS;
        /// <summary>
        /// Set on the first close path so a second click or back press does not pop twice or call
        /// SetResult again, which would throw.
        /// </summary>
        bool _closing;

		public ManualTransferPage ()
		{
			InitializeComponent ();

            TCS = new TaskCompletionSource<bool>();

			// Tapping outside must not dismiss the popup, because that path would never complete
			// TCS.
			CloseWhenBackgroundIsClicked = false;

            labelTitle.Text = Options.Lang[L.Manual_Transfer];
            labelFileName.Text = Options.Lang[L.File_Name] + ":";
            ButtonOK.Text = Options.Lang[L.OK];
            ButtonCancel.Text = Options.Lang[L.Cancel];

            checkBoxQueue.IsChecked = false;
            checkBoxQueue.Text = Options.Lang[L.Queue_Transfer];

            labelNewName.Text = Options.Lang[L.New_File_Name];
            labelNewName.IsVisible = false;
            entryNewName.IsVisible = false;

            checkBoxRename.IsChecked = false;
            checkBoxRename.Text = Options.Lang[L.Save_As];
            // Keeps the new-name label and entry visible only while save-as is checked.
            checkBoxRename.CheckedChanged += delegate
            {
                labelNewName.IsVisible = checkBoxRename.IsChecked;
                entryNewName.IsVisible = checkBoxRename.IsChecked;
            };
		}

        public string FileName
        {
            get;
            set;
        }

        public bool Queue
        {
            get;
            set;
        }

        public bool SaveAs
        {
            get;
            set;
        }

        public string SaveAsFileName
        {
            get;
            set;
        }

        async void OnClose(object sender, EventArgs e)
        {
            if (_closing)
            {
                return;
            }
            _closing = true;
            await PopupNavigation.Instance.PopAsync(true);

            // The properties are copied only for OK; after Cancel they keep whatever values they
            // had before.
            if(sender == ButtonOK)
            {
                FileName = entryFileName.Text;
                Queue = checkBoxQueue.IsChecked;
                SaveAs = checkBoxRename.IsChecked;
                SaveAsFileName = entryNewName.Text;

                // For example, save-as checked with an empty new name gives false even though OK
                // was pressed.
                if((SaveAs && String.IsNullOrEmpty(SaveAsFileName)) || String.IsNullOrEmpty(FileName))
                {
                    TCS.SetResult(false);
                }
                else
                {
                    TCS.SetResult(true);
                }


            }
            else
            {
                TCS.SetResult(false);
            }
        }

        protected override bool OnBackButtonPressed()
        {
            if (_closing)
            {
                return true;
            }
            _closing = true;
            // Not awaited, so the result is set at once; returning true stops the default back
            // handling.
            PopupNavigation.Instance.PopAsync(true);
            TCS.SetResult(false);
            return true;
        }

    }
}
