/*
 * Shows a popup where the user picks a sort order and a sort field, and returns the choice as a
 * task. GetNewSortType builds the page, pushes it and awaits the static completion source that the
 * constructor creates. Cancel, Done and the back button each pop the popup and complete that
 * source, and the closing flag lets only the first of them act. Done reads the radio buttons into
 * the stored sort type, while Cancel and back return it as it was given.
 */
using FTPRushCore.Settings;
using FTPRushCore.ViewModels;
using Rg.Plugins.Popup.Services;
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRushMobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SortPage : Rg.Plugins.Popup.Pages.PopupPage
    {
        /// <summary>
        /// Shared by all instances: each new page replaces it, so GetNewSortType awaits whichever
        /// page was constructed last.
        /// </summary>
        static TaskCompletionSource<SortType> tcs;
        SortType sortType;
        /// <summary>
        /// Set by the first close path so a second tap cannot call SetResult again, which would
        /// throw because a result can be set only once.
        /// </summary>
        bool closing;

        public SortPage (SortType oldType)
        {
            InitializeComponent();
            CloseWhenBackgroundIsClicked = false;
            tcs = new TaskCompletionSource<SortType>();
            sortType = oldType;
            // Any order other than Ascending checks Descending; a sortBy value outside these four
            // leaves no field button checked.
            if (sortType.sortOder == SortOrder.Ascending) { Ascending.IsChecked = true; } else { Descending.IsChecked = true; }
            if (sortType.sortBy == SortBy.ByName) { ByName.IsChecked = true; }
            if (sortType.sortBy == SortBy.ByDate) { ByDate.IsChecked = true; }
            if (sortType.sortBy == SortBy.BySize) { BySize.IsChecked = true; }
            if (sortType.sortBy == SortBy.ByType) { ByType.IsChecked = true; }
            labelSort.Text = Options.Lang[L.SortTitle];
            labelSortOrder.Text = Options.Lang[L.SortOrderTitle];
            labelSortBy.Text = Options.Lang[L.SortByTitle];
            labelAscending.Text = Options.Lang[L.AscendOrder];
            labelDescending.Text = Options.Lang[L.DescendOrder];
            labelName.Text = Options.Lang[L.Name];
            labelSize.Text = Options.Lang[L.Size];
            labelDate.Text = Options.Lang[L.Date];
            labelType.Text = Options.Lang[L.TypeFile];
            ButtonOK.Text = Options.Lang[L.ButtonOK];
            ButtonCancel.Text = Options.Lang[L.ButtonCancel];
        }
        
        #region Методы
        public static async Task<SortType> GetNewSortType(SortType oldType)
        {
            var popup = new SortPage(oldType);
            await PopupNavigation.Instance.PushAsync(popup);
            return await tcs.Task;
        }
        #endregion

        #region Обработка событий
        public async void OnCancelClicked(object sender, EventArgs args)
        {
            if (closing) { return; }
            closing = true;
            await PopupNavigation.Instance.PopAsync();
            tcs.SetResult(sortType);
        }
        public async void OnDoneClicked(object sender, EventArgs args)
        {
            if (closing) { return; }
            closing = true;
            // If no field button is checked, sortBy keeps its incoming value.
            if (Ascending.IsChecked) { sortType.sortOder = SortOrder.Ascending; } else { sortType.sortOder = SortOrder.Descending; }
            if (ByName.IsChecked) { sortType.sortBy = SortBy.ByName; }
            if (ByDate.IsChecked) { sortType.sortBy = SortBy.ByDate; }
            if (BySize.IsChecked) { sortType.sortBy = SortBy.BySize; }
            if (ByType.IsChecked) { sortType.sortBy = SortBy.ByType; }
            await PopupNavigation.Instance.PopAsync();
            tcs.SetResult(sortType);
        }

        /// <summary>
        /// Returning true marks the back press as handled; the pop here is not awaited before the
        /// result is set.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (closing) { return true; }
            closing = true;
            PopupNavigation.Instance.PopAsync();
            tcs.SetResult(sortType);
            return true;
        }
        #endregion
    }
}
