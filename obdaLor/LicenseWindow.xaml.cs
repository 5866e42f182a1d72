/*
 * Code-behind for a license entry dialog. Each text change that parses as a GUID is checked on a
 * background task against a remote service, which moves the view model through validation states,
 * and the Save button shows only after a successful check. Save closes with DialogResult true. The
 * view model comes from the XAML DataContext, so InitializeComponent must run first.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace obdaLor
{
	using ViewModels;

	public partial class LicenseWindow
	{
		public LicenseWindowViewModel ViewModel;

		public LicenseWindow()
		{
			this.InitializeComponent();
			
			if (this.DataContext is LicenseWindowViewModel)
			{
				this.ViewModel = (LicenseWindowViewModel)this.DataContext;
			}

			this.SaveButton.Visibility = Visibility.Hidden;
		}

		public LicenseWindow(string license)
			: this()
		{
			// Depends on the chained constructor having taken the view model from the DataContext.
			this.ViewModel.License = license;
		}

		private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			this.Close();
		}

		private async void LicenseNumberTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (sender is TextBox)
			{
				var tb = (TextBox)sender;
				var normalizedStateLicense = Guid.Empty;
				
				// The GUID's ToString gives the hyphenated lowercase form, so input like
				// "{ABC...}" is passed on normalized.
				if (tb.Text != string.Empty && Guid.TryParse(tb.Text, out normalizedStateLicense))
				{
					this.Cursor = Cursors.AppStarting;

					this.SaveButton.Visibility = (await this.VerifyLicenseExistsAsync(normalizedStateLicense.ToString()) ? Visibility.Visible : Visibility.Hidden);
					
					this.Cursor = Cursors.Arrow;
				}
				else
				{
					this.ViewModel.State = LicenseWindowViewModel.eState.Empty;
					this.SaveButton.Visibility = Visibility.Hidden;
				}
			}
		}

		private Task<bool> VerifyLicenseExistsAsync(string license)
		{
			// States are set from the worker thread. A failed Ping sets
			// CannotValidateLicenseNumber, while an exception just returns false and leaves the
			// state at ValidatingLicenseNumber.
			return TaskEx.Run(
				() =>
				{
					var success = true;

					try
					{
						this.ViewModel.State = LicenseWindowViewModel.eState.ValidatingLicenseNumber;

						if (Model.welderiaWCFService.Client.welderiaWCFServiceClient.Ping())
						{
							success = Model.welderiaWCFService.Client.welderiaWCFServiceClient.ValidateLicence(license);
							
							if (success)
							{
								this.ViewModel.State = LicenseWindowViewModel.eState.ValidLicenseNumber;
							}
							else
							{
								this.ViewModel.State = LicenseWindowViewModel.eState.InvalidLicenseNumber;
							}
						}
						else
						{
							success = false;
							
							this.ViewModel.State = LicenseWindowViewModel.eState.CannotValidateLicenseNumber;
						}
					}
					catch
					{
						success = false;
					}

					return success;
				});
		}

		private void SaveButton_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
			this.Close();
		}
	}
}
