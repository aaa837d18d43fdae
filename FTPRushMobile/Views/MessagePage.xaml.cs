/*
 * Displays messages in one shared popup: ShowMessage creates it once, refreshes its title and
 * text, and pushes it only when it is absent from the popup stack; the close and back buttons pop
 * the top popup.
 */
using System;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;

using FTPRushCore;
using FTPRushCore.Settings;

namespace FTPRushMobile.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MessagePage : PopupPage
	{
		/// <summary>
		/// Reused by every ShowMessage call, so at most one message popup exists.
		/// </summary>
		static MessagePage _instance;

		public MessagePage()
		{
			InitializeComponent ();

			CloseWhenBackgroundIsClicked = true;
			CancelButton.Text = Options.Lang [L.OK_MESSAGE];
		}

		public void Set (string strTitle, string strText)
		{
			title.Text = strTitle;
			text.Text = strText;
		}

		protected override bool OnBackButtonPressed ()
		{
			PopupNavigation.Instance.PopAsync ();
			return true;
		}

		async void OnClose(object sender, EventArgs e)
		{
			await PopupNavigation.Instance.PopAsync ();
		} 

		public static void ShowMessage (string title, string text) 
		{
			if (_instance == null)
				_instance = new MessagePage ();

			_instance.Set (title, text);

			// When the popup is already shown, the new text replaces the old in place rather than
			// stacking a second copy.
			if (PopupNavigation.Instance.PopupStack.Count > 0)
				if (PopupNavigation.Instance.PopupStack.Contains (_instance))
					return;

			PopupNavigation.Instance.PushAsync (_instance);
		}
	}
}
