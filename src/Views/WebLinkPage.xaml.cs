/*
 * Lets the user view and change the web-link sharing settings of one remote file. The constructor
 * hides the optional sections and starts an async fetch through the client. That fetch fills
 * WebStatus and sets the switches, and the toggle handlers show or hide the matching layouts. The
 * share button copies the switches and entries back into WebStatus and sends it. If the link is
 * enabled, it builds a download URL and opens SharePage; otherwise it returns to the root page.
 * The share button does nothing while WebStatus is still null.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRush.Views {
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class WebLinkPage : ContentPage {
		WingWebClient webclient;

		string FileName;
		WebLinkStatus WebStatus;

        public WebLinkPage (WingWebClient client , string filename) {
            InitializeComponent();

            webclient = client;
			FileName = filename;

			// All optional sections start hidden; only the toggle handlers below make them visible
			// again.
			PassLayout.IsVisible = false;
			LimitLayout.IsVisible = false;
			ExpireLayout.IsVisible = false;
			PassLayoutControl.IsVisible = false;
			LimitLayoutControl.IsVisible = false;
			DatePickerLayout.IsVisible = false;
			TimePickerLayout.IsVisible = false;

			// This call is not awaited, so the constructor returns before the status arrives.
			GetWebLinkStatus ();
        }

		public async void OnShareButtonClicked (object sender, EventArgs eventArgs) {
			if (WebStatus == null) {
				return;
			}
			WebStatus.Enable = WebLinkSwitch.IsToggled;
			if (ExpireSwitch.IsToggled) {
				WebStatus.EnableExpire = true;
				// The date comes from the date picker and the time of day from the time picker.
				WebStatus.DateTime = new DateTime (MyDatePicker.Date.Year, MyDatePicker.Date.Month, MyDatePicker.Date.Day, MyTimePicker.Time.Hours, MyTimePicker.Time.Minutes, MyTimePicker.Time.Seconds);
			} else {
				WebStatus.EnableExpire = false;
			}

			// If the switch is off or the entry is unset, an empty string is sent for the limit.
			if (LimitSwitch.IsToggled && LimitEntry.Text != null) {
				WebStatus.Limit = LimitEntry.Text;
			} else {
				WebStatus.Limit = "";
			}

			if (PassSwitch.IsToggled && PassEntry.Text != null) {
				WebStatus.Pass = PassEntry.Text;
			} else {
				WebStatus.Pass = "";
			}

			bool success = await webclient.UpdateWebLink (FileName, WebStatus);

			if (success) {
				if (WebStatus.Enable) {
					// If the status has no link text after the update, it is fetched again so the
					// URL below gets a link value.
					if (WebStatus.Link == "") {
						WebStatus = await webclient.GetWebLink (FileName);
					}
					if (WebStatus == null) {
						return;
					}
					// Only the file name is escaped; the link value is appended as received.
					var link = webclient.Host + "/?download&weblink=" + WebStatus.Link + "&realfilename=" + Uri.EscapeDataString (FileName);
					await Navigation.PushAsync (new SharePage (link));
				} else {
					await Navigation.PopToRootAsync ();
				}
			}
		}

		public async void OnEnableWebLinkToggle (object sender, ToggledEventArgs eventArgs) {
			if (eventArgs.Value) {
				PassLayout.IsVisible = true;
				LimitLayout.IsVisible = true;
				ExpireLayout.IsVisible = true;
				OKButton.Text = "Next";
			} else {
				PassLayout.IsVisible = false;
				LimitLayout.IsVisible = false;
				ExpireLayout.IsVisible = false;
				OKButton.Text = "OK";
			}
		}

		void OnEnableExpireToggle (object sender, ToggledEventArgs eventArgs) {
			if (eventArgs.Value) {
				DatePickerLayout.IsVisible = true;
				TimePickerLayout.IsVisible = true;
			} else {
				DatePickerLayout.IsVisible = false;
				TimePickerLayout.IsVisible = false;
			}
		}

		void OnEnablePasswordToggle (object sender, ToggledEventArgs eventArgs) {
			if (eventArgs.Value) {
				PassLayoutControl.IsVisible = true;
			} else {
				PassLayoutControl.IsVisible = false;
			}
		}

		void OnEnableLimitToggle (object sender, ToggledEventArgs eventArgs) {
			if (eventArgs.Value) {
				LimitLayoutControl.IsVisible = true;
			} else {
				LimitLayoutControl.IsVisible = false;
			}
		}

		private async void GetWebLinkStatus () {
			WebStatus = await webclient.GetWebLink (FileName);
			if (WebStatus == null) {
				return;
			}
			WebLinkSwitch.IsToggled = WebStatus.Enable;
			if (WebStatus.Pass != "") {
				PassSwitch.IsToggled = true;
				PassEntry.Text = WebStatus.Pass;
			} else {
				PassSwitch.IsToggled = false;
			}

			// A limit of "" or "-1" leaves the limit switch off and the entry unchanged.
			if (WebStatus.Limit != "" && WebStatus.Limit != "-1") {
				LimitSwitch.IsToggled = true;
				LimitEntry.Text = WebStatus.Limit;
			} else {
				LimitSwitch.IsToggled = false;
			}

			if (WebStatus.EnableExpire) {
				ExpireSwitch.IsToggled = true;
				MyDatePicker.Date = WebStatus.DateTime;
				// The time picker is given only the hour, minute and second of the stored value.
				MyTimePicker.Time = new TimeSpan (WebStatus.DateTime.Hour, WebStatus.DateTime.Minute, WebStatus.DateTime.Second);
			} else {
				ExpireSwitch.IsToggled = false;
			}
		}

		public void OnDateEntryClicked (object sender, EventArgs args) {

		}

		void DatePicker_DateSelected (object sender, DateChangedEventArgs e) {
		}
    }
}
