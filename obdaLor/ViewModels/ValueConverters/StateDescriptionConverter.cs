/*
 * Turns a SubscriptionViewModel.eState into the short status text shown for it, with one fixed
 * string per listed state and an empty string for any other state. ConvertBack returns whatever
 * value it is given.
 */
using System;
using System.Windows.Data;

namespace obdaLor.ViewModels.ValueConverters
{
	[ValueConversion(typeof(SubscriptionViewModel.eState), typeof(String))]
	public class StateDescriptionConverter : IValueConverter
	{
		#region IValueConverter Members
		object IValueConverter.Convert(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			string description;

			// The cast throws for a null or non-eState value, while an eState number with no case
			// falls through to the default.
			switch ((SubscriptionViewModel.eState)value)
			{
				case SubscriptionViewModel.eState.Initializing:
					description = "Initializing...";
					break;
				case SubscriptionViewModel.eState.RefreshingSubscriptionOrder:
					description = "Refreshing...";
					break;
				// Texts ending in an ellipsis belong to the states named for work under way; the
				// others end with a full stop.
				case SubscriptionViewModel.eState.CheckingPriceUpdates:
					description = "Checking for a price update...";
					break;
				case SubscriptionViewModel.eState.PriceUpdateAvailable:
					description = "Price update available.";
					break;
				case SubscriptionViewModel.eState.PriceUpdateRunning:
					description = "Price update running...";
					break;
				case SubscriptionViewModel.eState.PriceUpdateAborted:
					description = "Price update aborted.";
					break;
				case SubscriptionViewModel.eState.InstallationRequired:
					description = "Installation required.";
					break;
				// Reinstallation shows the same text as a first installation, so the two states
				// look alike in the message.
				case SubscriptionViewModel.eState.ReinstallationRequired:
					description = "Installation required.";
					break;
				case SubscriptionViewModel.eState.InstallationRunning:
					description = "Installing...";
					break;
				case SubscriptionViewModel.eState.InstallationCompleted:
					description = "Installation completed.";
					break;
				case SubscriptionViewModel.eState.ErrorLoading:
					description = "Error loading.";
					break;
				case SubscriptionViewModel.eState.OrderExpired:
					description = "Order expired.";
					break;
				case SubscriptionViewModel.eState.SubscriptionLoadedDisconnectedOrder:
					description = "Validation incomplete.";
					break;
				case SubscriptionViewModel.eState.SubscriptionLoadedInValidOrder:
					description = "Invalid.";
					break;
				case SubscriptionViewModel.eState.SubscriptionLoadedValidOrder:
					description = "Validated.";
					break;
				case SubscriptionViewModel.eState.SubscriptionOrderRefreshed:
					description = "Service order refreshed.";
					break;
				// Any state without a case here, such as one whose number has no member, yields an
				// empty string, so the message shows nothing.
				default:
					description = "";
					break;
			}

			return description;
		}
		object IValueConverter.ConvertBack(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			return value;
		}
		#endregion
	}
}
