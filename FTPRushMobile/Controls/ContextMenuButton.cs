using System;
using System.Collections.Generic;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace FTPRushMobile.Controls
{
    /// <summary>
    /// A button that drops down its menu items; choosing one runs its command
    /// </summary>
    public class ContextMenuButton : Button
    {
        public IList<MenuItem> Items { get; set; } = new List<MenuItem>();

        public int ItemsContainerHeight { get; set; }

        public ContextMenuButton()
        {
            Clicked += OnClicked;
        }

        /// <summary>
        /// A new popup is built on every click, so changes to Items show on the next click.
        /// </summary>
        private async void OnClicked(object sender, EventArgs e)
        {
            var layout = new StackLayout { BackgroundColor = Color.White, HeightRequest = ItemsContainerHeight, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Start };
            foreach (MenuItem item in Items)
            {
                var button = new Button { Text = item.Text, BackgroundColor = Color.Transparent };
                button.Clicked += async (s, args) =>
                {
                    // The popup is closed before the command runs, so a command that opens its own
                    // popup or page starts from the page beneath.
                    await PopupNavigation.Instance.PopAsync();
                    item.Command?.Execute(item.CommandParameter);
                };
                layout.Children.Add(button);
            }
            // A tap outside the items closes the popup without running any command.
            await PopupNavigation.Instance.PushAsync(new PopupPage { Content = layout, CloseWhenBackgroundIsClicked = true });
        }
    }
}
