/*
 * Checks on first use that the app's root page has five named tabs and that the host shows the
 * Servers tab as current.
 */
using System.Linq;
using Xamarin.Forms;
using Xunit;

namespace FTPRushMobile.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheAppStartsOnTheServersTabOfFiveTabs()
        {
            string screen = PhoneUser.Do("back");

            var root = (TabbedPage)PhoneUser.App.MainPage;
            Assert.Equal(new[] { "Servers", "Remote", "Local", "Transfer", "Settings" }, root.Children.Select(t => t.Title));
            Assert.StartsWith("tabs: *0 Servers  1 Remote  2 Local  3 Transfer  4 Settings", screen);
        }
    }
}
