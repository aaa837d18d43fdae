/*
 * Script wrappers that forward tab, refresh and option calls to
 * Rush.MainWindowHelperImplementation. They hold no state, so each call acts on whichever tab is
 * active at that moment.
 */
using System;

namespace FTPRushCore.Scripts
{    
    public static class Main
    {
        public static async System.Threading.Tasks.Task Refresh()
        {
            // The first view finishes refreshing before the second starts, and an exception from
            // the first skips the second.
            await Rush.MainWindowHelperImplementation.GetActiveFirstViewModel().Refresh();
            await Rush.MainWindowHelperImplementation.GetActiveSecondViewModel().Refresh();
        }

        public static void CloseTab(int index = -1)
        {            
            // -1 stands for the active tab, which is read when the call is made.
            if (index == -1)
            {
                index = Rush.MainWindowHelperImplementation.GetActiveTabIndex();
            }
            Rush.MainWindowHelperImplementation.CloseTab(index);
        }

        public static void NewTab()
        {
            Rush.MainWindowHelperImplementation.NewTab();
        }

        public static void SwitchTab(int index)
        {
            Rush.MainWindowHelperImplementation.SwitchTab(index);
        }

        public static int GetActiveTabIndex()
        {
            return Rush.MainWindowHelperImplementation.GetActiveTabIndex();
        }

        public static int GetTabCount()
        {
            return Rush.MainWindowHelperImplementation.GetTabCount();
        }

        public static void UpdateOption()
        {
            Rush.MainWindowHelperImplementation.UpdateOption();
        }
    }
}
