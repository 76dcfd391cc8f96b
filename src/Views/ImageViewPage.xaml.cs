/*
 * Shows one image loaded from a URL that the web client builds from a file name, and lets the user
 * zoom it with a pinch, move it while zoomed with a pan, reset it with a double tap, and step to
 * neighbouring images by swipe or buttons. Gestures are attached to the overlay, but every
 * transform is applied to the image. Pinch and pan share xOffset, yOffset, x and y: each gesture's
 * Completed step stores the final translation there, so the other gesture starts from it. The
 * label text also serves as the current file name that the client uses to find neighbours and to
 * set the buttons.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRush.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImageViewPage : ContentPage
    {
        /// <summary>
        /// Every neighbour lookup on this client is keyed on FileNameLabel.Text.
        /// </summary>
        WingWebClient webclient;

        /// <summary>
        /// currentScale carries over between pinches and is lifted to at least 1 on each pinch
        /// update; startScale is image.Scale when the current pinch began.
        /// </summary>
        double currentScale = 1;
        double startScale = 1;
        /// <summary>
        /// Translation where the last pinch or zoomed pan ended; ResetPic zeroes these.
        /// </summary>
        double xOffset = 0;
        double yOffset = 0;
        /// <summary>
        /// Pan distance last seen while unzoomed; only translatedX is read, to detect a swipe.
        /// </summary>
        double translatedX = 0;
        double translatedY = 0;

        /// <summary>
        /// Base translation to which a zoomed pan adds e.TotalX and e.TotalY.
        /// </summary>
        double x, y;

        public ImageViewPage(WingWebClient client,string name)
        {
            InitializeComponent();
            webclient = client;
            FileNameLabel.Text = name;
            // The label is set first because CheckButtonEnable and navigation read the current
            // name from it.
            image.Source = webclient.GetDownloadUrlWithUID(name);

            CheckButtonEnable();

            var panGesture = new PanGestureRecognizer();
            panGesture.PanUpdated += OnPanUpdated;
            overlay.GestureRecognizers.Add(panGesture);

            var pinchGesture = new PinchGestureRecognizer();
            pinchGesture.PinchUpdated += OnPinchUpdated;
            overlay.GestureRecognizers.Add(pinchGesture);

            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Command = new Command(() => ResetPic());
            tapGestureRecognizer.NumberOfTapsRequired = 2;
            overlay.GestureRecognizers.Add(tapGestureRecognizer);
        }

        private void ResetPic()
        {
            // A top-left anchor makes scaling grow right and down, so allowed translations run
            // from a negative bound up to zero.
            image.AnchorX = 0;
            image.AnchorY = 0;
            currentScale = 1;
            image.TranslationX = 0;
            image.TranslationY = 0;
            image.Scale = currentScale;
            xOffset = 0;
            yOffset = 0;
            x = 0;
            y = 0;
        }

        void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            if (e.Status == GestureStatus.Started)
            {
                // Store the current scale factor applied to the wrapped user interface element,
                // and zero the components for the center point of the translate transform.
                startScale = image.Scale;
                image.AnchorX = 0;
                image.AnchorY = 0;
            }

            if (e.Status == GestureStatus.Running)
            {
                // Calculate the scale factor to be applied.
                currentScale += (e.Scale - 1) * startScale;
                // Each update adds (e.Scale - 1) * startScale: with startScale 1, an update of 1.1
                // takes 1.0 to 1.1, and a later 0.8 gives 0.9, which this line lifts back to 1.
                currentScale = Math.Max(1, currentScale);

                // The ScaleOrigin is in relative coordinates to the wrapped user interface element,
                // so get the X pixel coordinate.
                double renderedX = image.X + xOffset;
                // The image's left edge becomes a fraction of the page width and is taken from
                // ScaleOrigin, then rescaled by page width over scaled image width, giving originX
                // as the pinch point's fraction of the image.
                double deltaX = renderedX / Width;
                double deltaWidth = Width / (image.Width * startScale);
                double originX = (e.ScaleOrigin.X - deltaX) * deltaWidth;

                // The ScaleOrigin is in relative coordinates to the wrapped user interface element,
                // so get the Y pixel coordinate.
                double renderedY = image.Y + yOffset;
                double deltaY = renderedY / Height;
                double deltaHeight = Height / (image.Height * startScale);
                double originY = (e.ScaleOrigin.Y - deltaY) * deltaHeight;

                // Calculate the transformed element pixel coordinates.
                double targetX = xOffset - (originX * image.Width) * (currentScale - startScale);
                // Shifting left and up by origin times growth keeps the pinch point under the
                // fingers while the top-left anchored image grows.
                double targetY = yOffset - (originY * Content.Height) * (currentScale - startScale);

                // Apply translation based on the change in origin.
                image.TranslationX = targetX.Clamp(-image.Width * (currentScale - 1), 0);
                // Clamp bounds keep the scaled image over its unscaled frame: at scale 2 and width
                // 300, TranslationX lies between -300 and 0.
                image.TranslationY = targetY.Clamp(-image.Height * (currentScale - 1), 0);

                // Apply scale factor.
                image.Scale = currentScale;
            }

            if (e.Status == GestureStatus.Completed)
            {
                // Store the translation delta's of the wrapped user interface element; the next pan
                // starts from it too.
                xOffset = x = image.TranslationX;
                yOffset = y = image.TranslationY;
            }
        }

        void OnPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            switch (e.StatusType)
            {
                case GestureStatus.Completed:

                    // On a zoomed image a pan moves it; at scale 1 it is treated as a swipe.
                    if (image.Scale > 1)
                    {
                        // Store the translation applied during the pan; the next pinch starts from
                        // it too.
                        xOffset = x = image.TranslationX;
                        yOffset = y = image.TranslationY;
                    }
                    else
                    {
                        // A release more than 50 units right goes back and more than 50 left goes
                        // forward; anything between does nothing.
                        if (translatedX > 50)
                        {
                            GetPreviousImage();
                        }

                        if (translatedX < -50)
                        {
                            GetNextImage();
                        }
                    }
                    break;

                case GestureStatus.Running:
                    if (image.Scale > 1)
                    {
                        // Translate and ensure we don't pan beyond the wrapped user interface element bounds.
                        image.TranslationX = Math.Max(Math.Min(0, x + e.TotalX), -Math.Abs((image.Width * image.Scale) - App.ScreenWidth));
                        // Translation is the stored base plus pan distance, capped at 0 and
                        // floored at minus the gap between scaled size and screen size; with width
                        // 400, scale 2 and a 400-wide screen, TranslationX stays within -400 to 0.
                        image.TranslationY = Math.Max(Math.Min(0, y + e.TotalY), -Math.Abs((image.Height * image.Scale) - App.ScreenHeight));
                    }
                    else
                    {
                        // Only recorded here; the swipe is decided at Completed.
                        translatedX = e.TotalX;
                        translatedY = e.TotalY;
                    }
                    break;
            }
        }

        private void OnImagePropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "IsLoading")
            {
                // The indicator update is posted to the main thread, as UI properties are changed
                // there.
                Device.BeginInvokeOnMainThread(() =>
                {
                    activityIndicator.IsRunning = ((Image)sender).IsLoading;
                });
            }
        }

        private void GetNextImage()
        {
            // Resetting first means the page shows an unzoomed image afterwards, even when there
            // is no next image.
            ResetPic();
            var tmp = webclient.GetNextImageUrlWithUID(FileNameLabel.Text);
            //次の画像がなければ、何もしない
            if (tmp != "")
            {
                image.Source = tmp;
                // The name lookup still uses the old label text, so it runs before the label
                // changes; the new name then keys the next lookup.
                FileNameLabel.Text = webclient.GetNextImageName(FileNameLabel.Text);
            }
            // Button states are recomputed against the possibly new current name.
            CheckButtonEnable();
        }

        private void GetPreviousImage()
        {
            ResetPic();
            var tmp = webclient.GetPreviousImageUrlWithUID(FileNameLabel.Text);
            //前の画像がなければ、何もしない
            if (tmp != "")
            {
                image.Source = tmp;
                // Same order as in GetNextImage: look up with the old name, then replace it.
                FileNameLabel.Text = webclient.GetPreviousImageName(FileNameLabel.Text);
            }
            CheckButtonEnable();
        }


        public void OnButtonNextClick(object sender, EventArgs args)
        {
            // Buttons share the swipe's navigation path, including the zoom reset.
            GetNextImage();
        }

        public void OnButtonPreviousClick(object sender, EventArgs args)
        {
            GetPreviousImage();
        }

        /// <summary>
        /// Each button is enabled only when the client returns a non-empty neighbour name for the
        /// current label text.
        /// </summary>
        private void CheckButtonEnable()
        {
            //前の画像がなければ、ボタンをDisableにする
            if (webclient.GetPreviousImageName(FileNameLabel.Text) != "")
            {
                Previous.IsEnabled = true;
            }
            else
            {
                Previous.IsEnabled = false;
            }

            //次の画像がなければ、ボタンをDisableにする
            if (webclient.GetNextImageName(FileNameLabel.Text) != "")
            {
                Next.IsEnabled = true;
            }
            else
            {
                Next.IsEnabled = false;
            }
        }
    }
}
