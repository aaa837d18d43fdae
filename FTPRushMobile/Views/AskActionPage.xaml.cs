using System;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FTPRushMobile.Extensions;
using FTPRushCore;
using static FTPRushCore.Settings.Options;
using FTPRushCore.Models;
using _ = FTPRushCore.Settings.L;

namespace FTPRushMobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AskActionPage : Rg.Plugins.Popup.Pages.PopupPage
    {
        /// <summary>
        /// Shared by every instance and replaced by each constructor, so GetAskRet awaits the
        /// completion source of the page it has just built and the handlers below complete that
        /// same source.
        /// </summary>
        private static TaskCompletionSource<FTPRushCore.AskRet> tcs = null;
        /// <summary>
        /// Set by the first close path to run, so a second tap or back press does nothing; calling
        /// SetResult twice on one completion source throws InvalidOperationException.
        /// </summary>
        bool _closing;
        public AskActionPage(TransferFileInfo source, TransferFileInfo target)
        {
            InitializeComponent();

            // A background tap would close the popup without completing the task, so only the two
            // buttons and the back button can end it.
            CloseWhenBackgroundIsClicked = false;
            tcs = new TaskCompletionSource<FTPRushCore.AskRet>();

            this.LabelChooseAction.Text = Lang[_.ChooseAction] + "," + Lang[_.ChooseActionAsk];

            this.LabelSource.Text = Lang[_.Source];
            ImageSource.Source = ImageManager.GetImage(source);
            LabelSourceName.Text = source.Name;
            LabelSourceSize.Text = source.Size.FormatBytes();
            LabelSourceDate.Text = source.Date.ToString("yyyy-MM-dd HH:mm:ss");

            this.LabelTarget.Text = Lang[_.Target];
            ImageTarget.Source = ImageManager.GetImage(target);
            LabelTargetName.Text = target.Name;
            LabelTargetSize.Text = target.Size.FormatBytes();
            LabelTargetDate.Text = target.Date.ToString("yyyy-MM-dd HH:mm:ss");

            LabelOverwrite.Text = Lang[_.Overwrite];
            LabelResume.Text = Lang[_.Resume];
            LabelRename.Text = Lang[_.Rename];
            LabelSkip.Text = Lang[_.Skip];
            CheckBoxAlways.Text = Lang[_.Always];
            // Preselects Overwrite, so Done returns Overwrite unless the user picks another
            // action.
            Overwrite.IsChecked = true;

            this.ButtonOK.Text = Lang[_.Done];
            this.ButtonCancel.Text = Lang[_.Cancel];
        }

        public async void OnCancelClicked(object sender, EventArgs args)
        {
            if (_closing)
            {
                return;
            }
            _closing = true;
            // The popup is removed before the result is set, so the awaiting caller resumes only
            // after the page has left the popup stack.
            await PopupNavigation.Instance.PopAsync();
            tcs.SetResult(new FTPRushCore.AskRet()
            {
                TaskExist = TargetExist.Skip,
                Always = false,
            });
        }

        public async void OnDoneClicked(object sender, EventArgs args)
        {
            if (_closing)
            {
                return;
            }
            _closing = true;
            await PopupNavigation.Instance.PopAsync();
            FTPRushCore.AskRet ret = new FTPRushCore.AskRet();
            // The options are tested in this order and the first checked one is used.
            if (Overwrite.IsChecked)
            {
                ret.TaskExist = TargetExist.Overwrite;
            }
            else if (Resume.IsChecked)
            {
                ret.TaskExist = TargetExist.Resume;
            }
            else if (Rename.IsChecked)
            {
                ret.TaskExist = TargetExist.Rename;
            }
            else if (Skip.IsChecked)
            {
                ret.TaskExist = TargetExist.Skip;
            }
            ret.Always = this.CheckBoxAlways.IsChecked;

            tcs.SetResult(ret);
        }

        /// <summary>
        /// Treated like Cancel: the result is Skip with Always false.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (_closing)
            {
                return true;
            }
            _closing = true;
            // Not awaited because this override is synchronous; the result is set while the pop
            // may still be running.
            PopupNavigation.Instance.PopAsync();
            tcs.SetResult(new FTPRushCore.AskRet()
            {
                TaskExist = TargetExist.Skip,
                Always = false,
            });
            // Returning true consumes the back press so the platform does not handle it as well.
            return true;
        }

        /// <summary>
        /// Pushes a new popup and waits until Done, Cancel or back completes the task, then returns
        /// the chosen action and whether to always apply it.
        /// </summary>
        public static async Task<FTPRushCore.AskRet> GetAskRet(TransferFileInfo source, TransferFileInfo target)
        { 
            AskActionPage askActionPage = new AskActionPage(source, target);
            await PopupNavigation.Instance.PushAsync(askActionPage);
            return await tcs.Task;
        }
    }
}
