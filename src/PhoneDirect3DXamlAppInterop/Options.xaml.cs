/*
 * Settings page that copies each stored value from AppSettings into its controls when it is built,
 * and writes them back only when Done is tapped. Cancel and the back key return without assigning
 * anything to the settings object. The constructor also builds a minimized application bar and
 * forces auto-save off, and in trial mode it disables the Moga option. When the page is opened
 * with the query value emulating=true, the BIOS toggle is locked after loading.
 */
using System.ComponentModel;
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using PhoneDirect3DXamlAppInterop.Resources;

namespace PhoneDirect3DXamlAppInterop
{
	public partial class Options : PhoneApplicationPage
	{
		private AppSettings settings = new AppSettings();
		private LicenseInformation licence;
		private bool trialMode = true;
		private string emulating = "false";

		public Options()
		{
			InitializeComponent();
			ImageSize.SelectedIndex = settings.ImageSizeSetting;
			FrameSkip.SelectedIndex = settings.FrameSkipSetting;
			FrameLimit.IsChecked = settings.FrameLimitSetting;
			ScreenSaver.IsChecked = settings.ScreenSaverSetting;
			SoundSettings.IsChecked = settings.SoundSetting;
			SoundIRQ.IsChecked = settings.SIrqSetting;
			Volume.Value = settings.VolumeSetting;
			CpuSpeed.SelectedIndex = settings.CpuSpeedSetting;
			CpuBias.SelectedIndex = settings.CpuBiasSetting;
			videoLight.IsChecked = settings.VideoLightSetting;
			videoBlend.IsChecked = settings.VideoBlendSetting;
			Bios.IsChecked = settings.BiosSetting;
			VCTransparency.Value = settings.VcTransparencySetting;
			Moga.IsChecked = settings.MogaSetting;
			Skin.IsChecked = settings.SkinSetting;
			Analog.IsChecked = settings.AnalogSetting;
			Accell.IsChecked = settings.AccellSetting;
			OrientSetting.SelectedIndex = settings.OrientSetting;
			base.ApplicationBar = new ApplicationBar();
			base.ApplicationBar.IsMenuEnabled = true;
			base.ApplicationBar.IsVisible = true;
			base.ApplicationBar.Opacity = 0.5;
			base.ApplicationBar.Mode = ApplicationBarMode.Minimized;
			ApplicationBarIconButton doneButton = new ApplicationBarIconButton(new System.Uri("/Assets/check.png", System.UriKind.Relative));
			doneButton.Text = AppResources.DoneButtonText;
			doneButton.Click += doneButton_Click;
			ApplicationBarIconButton cancelButton = new ApplicationBarIconButton(new System.Uri("/Assets/cancel.png", System.UriKind.Relative));
			cancelButton.Text = AppResources.CancelText;
			cancelButton.Click += cancelButton_Click;
			base.ApplicationBar.Buttons.Add(doneButton);
			base.ApplicationBar.Buttons.Add(cancelButton);
			BackKeyPress += new System.EventHandler<CancelEventArgs>(Options_BackKeyPress);
			Loaded += new RoutedEventHandler(Options_Loaded);
			licence = new LicenseInformation();
			trialMode = licence.IsTrial();
			// Auto-save is always unchecked and disabled here, so doneButton_Click always stores
			// false for it.
			AutoSave.IsChecked = false;
			AutoSave.IsEnabled = false;
			// In trial mode the Moga toggle is cleared and locked, overriding the stored value
			// loaded above.
			if (trialMode)
			{
				Moga.IsChecked = false;
				Moga.IsEnabled = false;
			}
		}

		private void Options_Loaded(object sender, RoutedEventArgs e)
		{
			// TryGetValue writes into the emulating field; if the key is missing it leaves the
			// field null and the BIOS toggle stays enabled.
			if (base.NavigationContext.QueryString.TryGetValue("emulating", out emulating) && emulating == "true")
			{
				Bios.IsEnabled = false;
			}
		}

		private void Options_BackKeyPress(object sender, CancelEventArgs e)
		{
			// The first back press only expands the minimized bar and cancels navigation; once the
			// bar is in Default mode, the next press leaves the page.
			if (base.ApplicationBar.Mode == ApplicationBarMode.Minimized)
			{
				base.ApplicationBar.Mode = ApplicationBarMode.Default;
				e.Cancel = true;
			}
		}

		private void doneButton_Click(object sender, System.EventArgs e)
		{
			// Trial users get a purchase prompt, but the settings below are saved either way, with
			// Moga forced off.
			if (trialMode)
			{
				MessageBoxResult messageBoxResult = MessageBox.Show(AppResources.FullVersionText, AppResources.BuyQuestionText, MessageBoxButton.OKCancel);
				if (messageBoxResult == MessageBoxResult.OK)
				{
					MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
					marketplaceDetailTask.Show();
				}
				Moga.IsChecked = false;
			}
			settings.ImageSizeSetting = ImageSize.SelectedIndex;
			// IsChecked is a nullable bool; .Value throws InvalidOperationException if any of
			// these boxes is left in the indeterminate state.
			settings.SoundSetting = SoundSettings.IsChecked.Value;
			settings.FrameSkipSetting = FrameSkip.SelectedIndex;
			// Slider values are doubles cast to int, which truncates: 72.9 is stored as 72.
			settings.VcTransparencySetting = (int)VCTransparency.Value;
			settings.VolumeSetting = (int)Volume.Value;
			settings.SkinSetting = Skin.IsChecked.Value;
			settings.MogaSetting = Moga.IsChecked.Value;
			settings.BiosSetting = Bios.IsChecked.Value;
			settings.AnalogSetting = Analog.IsChecked.Value;
			settings.CpuBiasSetting = CpuBias.SelectedIndex;
			settings.CpuSpeedSetting = CpuSpeed.SelectedIndex;
			settings.SIrqSetting = SoundIRQ.IsChecked.Value;
			settings.VideoLightSetting = videoLight.IsChecked.Value;
			settings.VideoBlendSetting = videoBlend.IsChecked.Value;
			settings.FrameLimitSetting = FrameLimit.IsChecked.Value;
			settings.ScreenSaverSetting = ScreenSaver.IsChecked.Value;
			settings.AutoSaveSetting = AutoSave.IsChecked.Value;
			settings.AccellSetting = Accell.IsChecked.Value;
			settings.OrientSetting = OrientSetting.SelectedIndex;
			base.NavigationService.GoBack();
		}

		private void cancelButton_Click(object sender, System.EventArgs e)
		{
			// Returns without touching settings, discarding any changes made to the controls.
			base.NavigationService.GoBack();
		}

		/// <summary>
		/// Opens the portrait on-screen controls editor; Button_Landscape_Click does the same for
		/// landscape.
		/// </summary>
		private void Button_Portrait_Click(object sender, RoutedEventArgs e)
		{
			base.NavigationService.Navigate(new System.Uri("/VirtualControlSetup.xaml", System.UriKind.Relative));
		}

		private void Button_Landscape_Click(object sender, RoutedEventArgs e)
		{
			base.NavigationService.Navigate(new System.Uri("/VirtualControlLandscapeSetup.xaml", System.UriKind.Relative));
		}
	}
}
