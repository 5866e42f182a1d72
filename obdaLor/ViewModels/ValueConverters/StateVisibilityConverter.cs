/*
 * Decides whether a named UI part shows for the bound SubscriptionViewModel.eState. The converter
 * parameter names the part in any letter case, and the state picks the visible parts. Three panels
 * always show, a missing parameter always collapses, and any part a state does not list stays
 * Collapsed.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace obdaLor.ViewModels.ValueConverters
{
	[ValueConversion(typeof(SubscriptionViewModel.eState), typeof(Visibility))]
	public class StateVisibilityConverter : IValueConverter
	{
		#region IValueConverter Members

		object IValueConverter.Convert(Object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			Visibility visibility = Visibility.Collapsed;
			// Without a parameter there is no part to decide for, so the element collapses
			// whatever the state.
			if (parameter == null) return visibility;

			// Lowercasing lets XAML write "StateMessage" and still match "statemessage".
			var panelName = parameter.ToString().ToLower();

			// These three panels return before the cast below, so they show even when the bound
			// value is not an eState.
			if (panelName == "subscriptionpanel") return Visibility.Visible;
			if (panelName == "pricebookpanel") return Visibility.Visible;
			if (panelName == "detailpanel") return Visibility.Visible;

			switch ((SubscriptionViewModel.eState)value)
			{
				case SubscriptionViewModel.eState.CheckingPriceUpdates:
					if (panelName == "statemessage") visibility = Visibility.Visible;
					break;
				case SubscriptionViewModel.eState.PriceUpdateAvailable:
					// For example, with PriceUpdateAvailable and parameter "RunUpdateButton" the
					// lowered name matches here and the button shows, while "AbortUpdateButton"
					// matches nothing and stays Collapsed.
					if (panelName == "statemessage") visibility = Visibility.Visible;
					else if (panelName == "updateborder") visibility = Visibility.Visible;
					else if (panelName == "runupdatebutton") visibility = Visibility.Visible;
					else if (panelName == "priceupdatecount") visibility = Visibility.Visible;
					break;
				case SubscriptionViewModel.eState.PriceUpdateRunning:
					// While an update runs, the abort button replaces the run button and the
					// progress panel appears.
					if (panelName == "statemessage") visibility = Visibility.Visible;
					else if (panelName == "abortupdatebutton") visibility = Visibility.Visible;
					else if (panelName == "updateborder") visibility = Visibility.Visible;
					else if (panelName == "progresspanel") visibility = Visibility.Visible;
					break;
				case SubscriptionViewModel.eState.Initializing:
					if (panelName == "statemessage") visibility = Visibility.Visible;
					else if (panelName == "updateborder") visibility = Visibility.Collapsed;
					break;
				case SubscriptionViewModel.eState.RefreshingSubscriptionOrder:
					if (panelName == "statemessage") visibility = Visibility.Visible;
					else if (panelName == "updateborder") visibility = Visibility.Collapsed;
					break;
				case SubscriptionViewModel.eState.SubscriptionOrderRefreshed:
					if (panelName == "statemessage") visibility = Visibility.Visible;
					else if (panelName == "updateborder") visibility = Visibility.Collapsed;
					break;
				case SubscriptionViewModel.eState.InstallationRequired:
					// All three installation states show the activate panel alongside the status
					// message.
					if (panelName == "statemessage") visibility = Visibility.Visible;
					else if (panelName == "activatepanel") visibility = Visibility.Visible;
					break;
				case SubscriptionViewModel.eState.ReinstallationRequired:
					if (panelName == "statemessage") visibility = Visibility.Visible;
					else if (panelName == "activatepanel") visibility = Visibility.Visible;
					break;
				case SubscriptionViewModel.eState.InstallationRunning:
					if (panelName == "statemessage") visibility = Visibility.Visible;
					else if (panelName == "activatepanel") visibility = Visibility.Visible;
					break;
				case SubscriptionViewModel.eState.ErrorLoading:
					if (panelName == "statemessage") visibility = Visibility.Visible;
					break;
				case SubscriptionViewModel.eState.SubscriptionLoadedValidOrder:
					if (panelName == "checkupdatebutton") visibility = Visibility.Visible;
					else if (panelName == "updateborder") visibility = Visibility.Visible;
					break;
				case SubscriptionViewModel.eState.SubscriptionLoadedInValidOrder:
					if (panelName == "updateborder") visibility = Visibility.Collapsed;
					break;
			}

			// States with no case, such as PriceUpdateAborted or OrderExpired, reach here with
			// Collapsed for every part but the three fixed panels.
			return visibility;
		}

		object IValueConverter.ConvertBack(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			return value;
		}
		#endregion
	}
}
