/*
 * Implements the core's IGuiHelper for the Xamarin.Forms app by moving each page-touching request
 * onto the main thread. Calls with no answer are queued with BeginInvokeOnMainThread and return at
 * once. Calls that wait for the user return InvokeOnMainThreadAsync's task, which ends with the
 * page's answer. Settings live in Application.Current.Properties.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.ViewModels;
using FTPRushMobile.Views;
using Xamarin.Forms;

namespace FTPRushMobile
{
    /// <summary>
    /// What the core asks of the app: the pages that ask the user, and the app's settings store
    /// </summary>
    public class GuiHelper : IGuiHelper
    {
        public void ShowMessage(string title, string msg)
        {
            Device.BeginInvokeOnMainThread(() => MessagePage.ShowMessage(title, msg));
        }

        public void Quit()
        {
            Application.Current.Quit();
        }

        /// <summary>
        /// The listings that cache changes ask for, one after another: an earlier change's list never shows after a later one's
        /// </summary>
        private static readonly SemaphoreSlim _listing = new SemaphoreSlim(1, 1);

        public void ResetFileList(string dir, Server serverItem)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await _listing.WaitAsync();
                try
                {
                    // Only this server's tabs showing exactly dir are relisted; dir is compared
                    // with ordinal string equality.
                    foreach (FileViewModel viewModel in App.GetFileViewModels(serverItem))
                    {
                        if (viewModel.CurrentDir == dir)
                        {
                            await viewModel.ListDir();
                        }
                    }
                }
                finally
                {
                    // Released in finally, so a ListDir that throws doesn't leave every later
                    // reset waiting forever.
                    _listing.Release();
                }
            });
        }

        public void RefreshFileList(Server serverItem)
        {
            Device.BeginInvokeOnMainThread(async () => await ((App)Application.Current).RefreshFileList(serverItem));
        }

        public void ResizeImage(string path, float width, float height, RushFileInfo item)
        {
        }

        public Task ConnectServer(Server serverItem)
        {
            return Device.InvokeOnMainThreadAsync(() => App.LoginServer(serverItem));
        }

        public Task<string> GetNewFileName(string oldname)
        {
            // Only the last part of the path is offered for editing. The task ends with the new
            // name, or with null when the user cancels.
            return Device.InvokeOnMainThreadAsync(() => RenamePage.GetNewName(Application.Current.MainPage.Navigation, Rush.GetPathLastPart(oldname)));
        }

        public Task<Tuple<string, string>> AskPassWord(Server server)
        {
            return Device.InvokeOnMainThreadAsync(() => AskPassPage.GetAskRet(server));
        }

        public Task<AskRet> AskFileExistAction(TransferFileInfo source, TransferFileInfo target)
        {
            return Device.InvokeOnMainThreadAsync(() => AskActionPage.GetAskRet(source, target));
        }

        public int ColorFromRGB(int r, int g, int b)
        {
            // Packs the channels as 0xRRGGBB with no alpha: (255, 128, 0) gives 0xFF8000, which is
            // 16744448. Nothing masks the inputs, so a value above 255 spills into the next
            // channel.
            return (r << 16) | (g << 8) | b;
        }

        public string LoadSetting(string key)
        {
            // Gives null for a missing key and for a stored value that isn't a string.
            return Application.Current.Properties.TryGetValue(key, out object value) ? value as string : null;
        }

        public void SaveSetting(string key, string setting)
        {
            Application.Current.Properties[key] = setting;
            // The save is not awaited, so the write to storage may finish after this returns.
            Application.Current.SavePropertiesAsync();
        }
    }
}
