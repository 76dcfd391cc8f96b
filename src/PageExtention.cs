/*
 * Extension that asks the user to confirm exit and calls GuiHelper.Quit only on "Yes"; being async
 * void, callers cannot await it.
 */
using System;
using static FTPRush.WingHelper;
using Xamarin.Forms;

namespace FTPRush
{
    public static class PageExtention
    {
        public static async void ConfirmExit(this ContentPage page)
        {
            if (await page.DisplayAlert("Confirm", "Are you sure you want to exit FTP Rush?", "Yes", "No"))
            {
                GuiHelper.Quit();
            }
        }

    }
}
