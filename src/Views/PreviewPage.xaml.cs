/*
 * Shows a file from a non-local URL in the web view and captions it with the file name once the
 * view raises Finished.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRush.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PreviewPage : ContentPage
    {
        string FileName;
        public PreviewPage(string url, string filename)
        {
            InitializeComponent();

            documentWebView.IsLocal = false;
            documentWebView.Uri = url;

            FileName = filename;
            documentWebView.Finished += FinishLoading;
            // Video and audio names are captioned immediately, while other files keep a blank
            // caption until loading finishes.
            if(WingHelper.IsVideoFile(FileName) || WingHelper.IsAudioFile(FileName))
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
