/*
 * Modal popup shown while a transfer item connects; its Cancel button closes the popup, then
 * cancels the bound item.
 */
using System;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms.Xaml;
namespace FTPRushMobile.Views
{
	[XamlCompilation (XamlCompilationOptions.Compile)]
	public partial class LoadingPage
	{
		public LoadingPage (FTPRushCore.Models.TransferItem transferItem)
		{
			InitializeComponent ();
			// Only Cancel dismisses it, not a background tap.
			CloseWhenBackgroundIsClicked = false;
			this.BindingContext = transferItem;

			labelTitle.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Connecting] + " ...";
			CancelButton.Text = FTPRushCore.Settings.Options.Lang[FTPRushCore.Settings.L.Cancel];
		}

		async void OnClose (object sender, EventArgs e)
		{
			await PopupNavigation.Instance.PopAsync (true);
			(this.BindingContext as FTPRushCore.Models.TransferItem).Cancel ();
		}
		protected override bool OnBackButtonPressed ()
		{
			// True consumes the hardware back press, keeping the popup open.
			return true;
		}

	}
}
