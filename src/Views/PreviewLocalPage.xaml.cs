/*
 * Shows a local file in the web view and captions it with the file name once the view raises
 * Finished.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRush.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PreviewLocalPage : ContentPage
    {
        string FileName;
        public PreviewLocalPage(string url, string filename)
        {
            InitializeComponent();

            documentWebView.IsLocal = true;
            documentWebView.Uri = url;

            FileName = filename;
            documentWebView.Finished += FinishLoading;
            // Video and audio names get the caption at once instead of waiting for Finished.
            if (WingHelper.IsVideoFile(FileName) || WingHelper.IsAudioFile(FileName))
            {
                label.Text = FileName;
            }
        }

        public void FinishLoading(object sender, EventArgs args)
        {
            label.Text = FileName;
        }
    }
}
