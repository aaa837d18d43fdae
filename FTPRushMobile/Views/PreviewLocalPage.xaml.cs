/*
 * Previews a local file in a web view, labels it with the last part of its path, and hands the
 * file to the share helper on request.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using FTPRushCore;
using FTPRushCore.Settings;

namespace FTPRushMobile.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PreviewLocalPage : ContentPage
	{
		String FileName;
		public PreviewLocalPage (String filename)
		{
			InitializeComponent ();

			documentWebView.IsLocal = true;

			documentWebView.Uri = filename;
			// Kept so the open button shares the same file that was previewed.
			FileName = filename;

			documentWebView.Finished += FinishLoading;

			label.Text = Rush.GetPathLastPart (filename);
			buttonOpen.Text = Options.Lang [L.OPEN_FILE];
		}

		public void FinishLoading (object sender, EventArgs args)
		{
		}

		public void OnButtonOpenClick (object s, EventArgs e)
		{
			Rush.FileHelper.ShareFile (FileName);
		}
	}
}
