using System;
using System.Diagnostics;
using System.Collections.Generic;
using obdaLor.Model.Common.Enums;

namespace obdaLor.Model.Common
{
	/// <summary>
	/// Class to create extensions to other classes.
	/// </summary>
	public static class Extensions
	{

		/// <summary>
		/// Write an error of a exception message and exception detail to the Event Log.
		/// Inner sub-exceptions of the exception that are not NULL are also listed.
		/// </summary>
		/// <param name="eventLog">The event log.</param>
		/// <param name="exceptionMessage">The exception message.</param>
		/// <param name="e">The exception to report.</param>
		public static void WriteReaderError(this EventLog eventLog, string exceptionMessage, Exception e)
		{
			try
			{
				List<string> expandedMessages = new List<string>();
				Utils.ExpandExceptionMsg(ref expandedMessages, e);
				string expandedMsg = exceptionMessage + Environment.NewLine;
				foreach (string msg in expandedMessages)
				{
					expandedMsg = expandedMsg + msg + Environment.NewLine;
				}

				// Callers in the admin role write to the given log, and all others write to
				// SystemEventLog. Every failure is swallowed, so logging never throws to the
				// caller.
				if (Security.InAdminRole)
				{
					eventLog.WriteEntry(expandedMsg, EventLogEntryType.Error);
				}
				else
				{
					SystemEventLog.WriteEntry(expandedMsg + Environment.NewLine, EventLogEntryType.Error);
				}
			}
			catch { }
		}
		/// <summary>
		/// Write an information message to the Event Log.
		/// </summary>
		/// <param name="eventLog">The event log.</param>
		/// <param name="infoMessage">The information message to write.</param>
		public static void WriteReaderInfo(this EventLog eventLog, string infoMessage)
		{
			try
			{
				if (Security.InAdminRole)
				{
					eventLog.WriteEntry(infoMessage, EventLogEntryType.Information);
				}
				else
				{
					SystemEventLog.WriteEntry(infoMessage + Environment.NewLine, EventLogEntryType.Information);
				}
			}
			catch { }
		}
		/// <summary>
		/// Write a warning message to the Event Log.
		/// </summary>
		/// <param name="eventLog">The event log.</param>
		/// <param name="warningMessage">The warning message to write.</param>
		public static void WriteReaderWarning(this EventLog eventLog, string warningMessage)
		{
			try
			{
				if (Security.InAdminRole)
				{
					eventLog.WriteEntry(warningMessage, EventLogEntryType.Warning);
				}
				else
				{
					SystemEventLog.WriteEntry(warningMessage + Environment.NewLine, EventLogEntryType.Warning);
				}
			}
			catch { }

		}

		/// <summary>
		/// Write an error of a exception message and exception detail to the Event Log
		/// related to a price update action. Inner sub-exceptions of the exception that
		/// are not NULL are also listed.
		/// </summary>
		/// <param name="eventLog">The event log.</param>
		/// <param name="service">The service.</param>
		/// <param name="priceRegion">The price region.</param>
		/// <param name="exceptionMessage">The exception message.</param>
		/// <param name="e">The exception to report.</param>
		public static void WriteUpdateError(this EventLog eventLog, Service service, PriceRegion priceRegion,
			string exceptionMessage, Exception e)
		{
			try
			{
				List<string> expandedMessages = new List<string>();
				Utils.ExpandExceptionMsg(ref expandedMessages, e);
				string expandedMsg = String.Format("welderia Price Update - Service: {0}, Region: {1}", service, priceRegion)
					+ Environment.NewLine;
				expandedMsg = expandedMsg + exceptionMessage + Environment.NewLine;
				foreach (string msg in expandedMessages)
				{
					expandedMsg = expandedMsg + msg + Environment.NewLine;
				}

				if (Security.InAdminRole)
				{
					eventLog.WriteEntry(expandedMsg, EventLogEntryType.Error);
				}
				else
				{
					SystemEventLog.WriteEntry(expandedMsg + Environment.NewLine, EventLogEntryType.Error);
				}
			}
			catch { }
		}

		/// <summary>
		/// Write an information message to the Event Log
		/// related to a price update action.
		/// </summary>
		/// <param name="eventLog">The event log.</param>
		/// <param name="service">The service.</param>
		/// <param name="priceRegion">The price region.</param>
		/// <param name="infoMessage">The information message to write.</param>
		public static void WriteUpdateInfo(this EventLog eventLog, Service service, PriceRegion priceRegion,
		  string infoMessage)
		{
			try
			{
				string expandedMsg = String.Format("welderia Price Update - Service: {0}, Region: {1}", service, priceRegion)
					+ Environment.NewLine;
				expandedMsg = expandedMsg + infoMessage;
				if (Security.InAdminRole)
				{
					eventLog.WriteEntry(expandedMsg, EventLogEntryType.Information);
				}
				else
				{
					SystemEventLog.WriteEntry(expandedMsg + Environment.NewLine, EventLogEntryType.Information);
				}
			}
			catch { }
		}

		/// <summary>
		/// Write a warning message to the Event Log
		/// related to a price update action.
		/// </summary>
		/// <param name="eventLog">The event log.</param>
		/// <param name="service">The service.</param>
		/// <param name="priceRegion">The price region.</param>
		/// <param name="warningMessage">The warning message.</param>
		public static void WriteUpdateWarning(this EventLog eventLog, Service service, PriceRegion priceRegion, string warningMessage)
		{
			try
			{
				string expandedMsg = String.Format("welderia Price Update - Service: {0}, Region: {1}", service, priceRegion)
					+ Environment.NewLine;
				expandedMsg = expandedMsg + warningMessage;

				if (Security.InAdminRole)
				{
					eventLog.WriteEntry(expandedMsg, EventLogEntryType.Warning);
				}
				else
				{
					SystemEventLog.WriteEntry(expandedMsg + Environment.NewLine, EventLogEntryType.Warning);
				}
			}
			catch { }
		}

		/// <summary>
		/// Write an error of a exception message and exception detail to the Event Log
		/// related to the Subscription Loader. Inner sub-exceptions of the exception that
		/// are not NULL are also listed.
		/// </summary>
		/// <param name="eventLog">The event log.</param>
		/// <param name="exceptionMessage">The exception message.</param>
		/// <param name="e">The exception to report.</param>
		public static void WriteSubscriptionManagerError(this EventLog eventLog, string exceptionMessage, Exception e)
		{
			try
			{
				List<string> expandedMessages = new List<string>();
				Utils.ExpandExceptionMsg(ref expandedMessages, e);
				string expandedMsg = "welderia Subscription Loader" + Environment.NewLine;
				expandedMsg = expandedMsg + exceptionMessage + Environment.NewLine;
				foreach (string msg in expandedMessages)
				{
					expandedMsg = expandedMsg + msg + Environment.NewLine;
				}

				if (Security.InAdminRole)
				{
					eventLog.WriteEntry(expandedMsg, EventLogEntryType.Error);
				}
				else
				{
					SystemEventLog.WriteEntry(expandedMsg + Environment.NewLine, EventLogEntryType.Error);
				}
			}
			catch { }
		}

		/// <summary>
		/// Write an information message to the Event Log
		/// related to the Subscription Loader.
		/// </summary>
		/// <param name="eventLog">The event log.</param>
		/// <param name="infoMessage">The information message.</param>
		public static void WriteSubscriptionManagerInfo(this EventLog eventLog, string infoMessage)
		{
			try
			{
				string expandedMsg = "welderia Subscription Loader" + Environment.NewLine;
				expandedMsg = expandedMsg + infoMessage;
				if (Security.InAdminRole)
				{
					eventLog.WriteEntry(expandedMsg, EventLogEntryType.Information);
				}
				else
				{
					SystemEventLog.WriteEntry(expandedMsg + Environment.NewLine, EventLogEntryType.Information);
				}
			}
			catch { }
		}

		/// <summary>
		/// Write a warning message to the Event Log
		/// related to the Subscription Loader.
		/// </summary>
		/// <param name="eventLog">The event log.</param>
		/// <param name="warningMessage">The warning message.</param>
		public static void WriteSubscriptionManagerWarning(this EventLog eventLog, string warningMessage)
		{
			try
			{
				string expandedMsg = "welderia Subscription Loader" + Environment.NewLine;
				expandedMsg = expandedMsg + warningMessage;

				if (Security.InAdminRole)
				{
					eventLog.WriteEntry(expandedMsg, EventLogEntryType.Warning);
				}
				else
				{
					SystemEventLog.WriteEntry(expandedMsg + Environment.NewLine, EventLogEntryType.Warning);
				}
			}
			catch { }
		}

		/// <summary>
		/// Write an error of a exception message and exception detail to the Event Log.
		/// Inner sub-exceptions of the exception that are not NULL are also listed.
		/// </summary>
		/// <param name="eventLog">The event log.</param>
		/// <param name="exceptionMessage">The exception message.</param>
		/// <param name="e">The exception to report.</param>
		public static void WriteServiceError(this EventLog eventLog, string exceptionMessage, Exception e)
		{
			try
			{
				string expandedMsg = exceptionMessage + Environment.NewLine;
				if (e != null)
				{
					List<string> expandedMessages = new List<string>();
					Utils.ExpandExceptionMsg(ref expandedMessages, e);
					expandedMsg = expandedMsg + "Exception Detail:" + Environment.NewLine;
					foreach (string msg in expandedMessages)
					{
						expandedMsg = expandedMsg + msg + Environment.NewLine;
					}
				}

				// The Service writers try the given log first and fall back to SystemEventLog
				// whatever the role is. They also echo to the console when the process runs
				// interactively.
				try
				{
					eventLog.WriteEntry(expandedMsg, EventLogEntryType.Error);
				}
				catch
				{
					SystemEventLog.WriteEntry(expandedMsg + Environment.NewLine, EventLogEntryType.Error);
				}

				if (System.Environment.UserInteractive)
				{
					Console.WriteLine(expandedMsg + Environment.NewLine);
				}
			}
			catch { }
		}

		/// <summary>
		/// Write an information message to the Event Log
		/// related to a Service action.
		/// </summary>
		/// <param name="eventLog">The event log.</param>
		/// <param name="infoMessage">The information message to write.</param>
		public static void WriteServiceInfo(this EventLog eventLog, string infoMessage)
		{
			try
			{
				try
				{
					eventLog.WriteEntry(infoMessage, EventLogEntryType.Information);
				}
				catch
				{
					SystemEventLog.WriteEntry(infoMessage + Environment.NewLine, EventLogEntryType.Information);
				}

				if (System.Environment.UserInteractive)
				{
					Console.WriteLine(infoMessage);
				}
			}
			catch { }
		}

		/// <summary>
		/// Write a warning message to the Event Log
		/// related to a Service action.
		/// </summary>
		/// <param name="eventLog">The event log.</param>
		/// <param name="warningMessage">The warning message to write.</param>
		public static void WriteServiceWarning(this EventLog eventLog, string warningMessage)
		{
			try
			{
				try
				{
					eventLog.WriteEntry(warningMessage, EventLogEntryType.Warning);
				}
				catch
				{
					SystemEventLog.WriteEntry(warningMessage + Environment.NewLine, EventLogEntryType.Warning);
				}

				if (System.Environment.UserInteractive)
				{
					Console.WriteLine(warningMessage + Environment.NewLine);
				}
			}
			catch { }
		}

		/// <summary>
		/// Using a common format, format the Event Log message.
		/// </summary>
		/// <param name="eventLog">The event log.</param>
		/// <param name="message">The message.</param>
		/// <param name="service">The service.</param>
		/// <param name="priceRegion">The price region.</param>
		/// <param name="deviceID">The device ID.</param>
		/// <param name="drive">The drive.</param>
		/// <param name="orderNum">The order number.</param>
		/// <returns></returns>
		public static string FormatMessage(this EventLog eventLog, string message, 
			Service service, PriceRegion priceRegion,
			string deviceID = "", string drive = "", int orderNum = 0)
		{
			// The optional lines are skipped for an empty deviceID or drive and for an orderNum of
			// zero, so order number 0 can never be shown.
			string newMsg = service.Description() + Environment.NewLine;
			newMsg = newMsg + priceRegion.Description() + Environment.NewLine;

			if (deviceID != "")
			{
				newMsg = newMsg + String.Format("Device ID: {0}", deviceID) + Environment.NewLine;
			}
			if (drive != "")
			{
				newMsg = newMsg + String.Format("Device Path: {0}", drive) + Environment.NewLine;
			}
			if (orderNum != 0)
			{
				newMsg = newMsg + String.Format("Order Number: {0}", orderNum) + Environment.NewLine;
			}
			newMsg = newMsg + message + Environment.NewLine;

			return newMsg;
		}

		/// <summary>
		/// Count the number of words in a string.
		/// </summary>
		/// <param name="str">The string.</param>
		/// <returns></returns>
		public static int WordCount(this string  str)
		{
			// Only spaces, periods and question marks separate words. Tabs, newlines and commas do
			// not split, so "a,b\nc" counts as one word.
			return str.Split(new char[] { ' ', '.', '?' },  StringSplitOptions.RemoveEmptyEntries).Length;
		}

		/// <summary>
		/// Return the string description of a Service.
		/// </summary>
		/// <param name="service">The service.</param>
		/// <returns></returns>
		public static string Description(this Service service)
		{
			string retVal = string.Empty;

			// Any Service value not listed here gives an empty description.
			switch (service)
			{
				case Service.Redbook:
					retVal = Utils.GetResourceString(19); break;
				case Service.Goldbook:
					retVal = Utils.GetResourceString(20); break;
				case Service.Bluebook:
					retVal = Utils.GetResourceString(21); break;
				case Service.Silverbook:
					retVal = Utils.GetResourceString(22); break;
				case Service.Yellowbook:
					retVal = Utils.GetResourceString(23); break;
			}
			return retVal;
		}

		/// <summary>
		/// Return the image file name of a Service.
		/// </summary>
		/// <param name="service">The service.</param>
		/// <returns></returns>
		public static string ImageName(this Service service)
		{
			string retVal = string.Empty;

			switch (service)
			{
				case Service.Redbook:
					retVal = "redbook.png"; break;
				case Service.Goldbook:
					retVal = "goldbook.png"; break;
				case Service.Bluebook:
					retVal = "bluebook.png"; break;
				case Service.Silverbook:
					retVal = "silverbook.png"; break;
				case Service.Yellowbook:
					retVal = "yellowbook.png"; break;
			}
			return retVal;
		}

		/// <summary>
		/// Return that string description of a PriceRegion.
		/// English and French.
		/// </summary>
		/// <param name="region"></param>
		/// <returns></returns>
		public static string Description(this PriceRegion region)
		{
			string retVal = "";

			switch (region)
			{
				case PriceRegion.Ont:
					retVal = "Ontario";
					break;

				case PriceRegion.Epq:
					retVal = "Quebec";
					break;
				
				case PriceRegion.Fpq:
					retVal = "Québec";
					break;

				case PriceRegion.Atl:
					retVal = "Atlantic";
					break;

				case PriceRegion.Ms:
					retVal = "Manitoba & Saskatchewan";
					break;

				case PriceRegion.Ab:
					retVal = "Alberta";
					break;

				case PriceRegion.Bc:
					retVal = "British Columbia";
					break;
			}

			// A resource lookup that fails returns text containing "CIK:". In that case the
			// English label is used even when the language is French.
			string priceRegion = Utils.GetResourceString(211);
			if (priceRegion.Contains("CIK:")) 
			{
				priceRegion = "Price Region"; // we dont have the string, fall back
			}
			if (ResourceStrings.eLanguage == Language.English)
			{
				return String.Format("{0} {1}", retVal, priceRegion);
			}
			else if (ResourceStrings.eLanguage == Language.French)
			{
				// French puts the label first, for example "Région de prix Ontario" against
				// "Ontario Price Region". Any other language uses the English order.
				return String.Format("{1} {0}", retVal, priceRegion);
			}
			else
			{
				return String.Format("{0} {1}", retVal, priceRegion);
			}

		}

		/// <summary>
		/// Convert an ExObservableCollection&lt;string&gt;' to List&lt;string&gt;.
		/// </summary>
		/// <param name="collection"></param>
		/// <returns></returns>
		public static List<string> ToList(this ExObservableCollection<string> collection)
		{
			var list = new List<string>();
			foreach (string item in collection)
			{
				list.Add(item);
			}
			return list;
		}

		/// <summary>
		/// Convert a List&lt;string&gt; to an ExObservableCollection&lt;string&gt;.
		/// </summary>
		/// <param name="list"></param>
		/// <returns></returns>
		public static ExObservableCollection<string> ToExObservableCollection(this List<string> list)
		{
			ExObservableCollection<string> col = new ExObservableCollection<string>();
			foreach (var i in list)
			{
				col.Add(i);
			}
			return col;
		}

	}
}
