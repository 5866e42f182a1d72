using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using obdaLor.Model.Common.Enums;
using System.Diagnostics;
using System.DirectoryServices;

namespace obdaLor.Model.Common
{
	public class Helpers
	{

		#region Members

		#region Static RalbeVik Members

		public static string RalbevikWebAddress = "http://www.ralbevik.example";

		#endregion //Static RalbeVik Members

		#region Const

		#region Constant Sevice Types

		private const string _telroLorProcessName = "welderiaDocSvc";
		private const string _obdaLorsManagerProcessName = "welderiaDocSvcsMgr";

		#endregion // Constant Sevice Types

		private const string DefaultMachineName = "localhost";

		#endregion // Const

		#endregion // Members

		#region Visual Op

		/// <summary>
		/// A depth-first, pre-order search that returns the first descendant of the requested type,
		/// or null. The object passed in is never tested itself.
		/// </summary>
		public static childItem FindVisualChild<childItem>(DependencyObject obj) where childItem : DependencyObject
		{
			// Find all children of the parent
			int childItemCount = VisualTreeHelper.GetChildrenCount(obj);

			// Search through them
			for (int i = 0; i < childItemCount; i++)
			{
				// Get the child at the current index (i)
				var child = VisualTreeHelper.GetChild(obj, i);

				// If it's the correct type return it
				if (child != null && child is childItem)
					return (childItem)child;

				// Otherwise, drill-down the visual tree and 
				// check that child's children
				var childOfChild = Helpers.FindVisualChild<childItem>(child);

				// If a child of child is found, return it
				if (childOfChild != null)
					return childOfChild;

			}

			// only reached when no child found in this object
			return null;
		}

		public static UIElement FindUIElementWithinTemplate(string childUIElementNameWithinOwnerTemplate, UIElement ownerTemplatedUIElement)
		{

			// content presenter holds our data template so must get this
			ContentPresenter templateParent = Helpers.FindVisualChild<ContentPresenter>(ownerTemplatedUIElement);

			// get the control template from the content presenter
			DataTemplate controlTemplate = templateParent.ContentTemplate;

			// get UI element representing expandable menu
			// and cast the result to the correct content type
			// Null when no element with that name exists in the template.
			return (UIElement)controlTemplate.FindName(childUIElementNameWithinOwnerTemplate, templateParent);
		}

		#endregion //Visual Op







		#region Date Conversion

		#region PageDate

		//RalbevikPageDateToShortDateString
		public static string RalbevikPageDateToShortDateString(string pageDate)
		{
			// Every failure returns an empty string, so empty is the signal to retry the same text
			// as French.
			string outDateTimeString = Helpers.RalbevikPageDateToShortDateString(pageDate, Language.English);
			if (outDateTimeString == string.Empty)
				return Helpers.RalbevikPageDateToShortDateString(pageDate, Language.French);
			else
				return outDateTimeString;
		}

		/// <summary>
		/// Never throws. Null, blank, NotSet or any parse error all give an empty string.
		/// </summary>
		public static string RalbevikPageDateToShortDateString(string pageDate, Language language)
		{
			pageDate = pageDate == null ? null : pageDate.Trim();
			if (pageDate == null || pageDate == string.Empty)
				return string.Empty;

			if (language == Language.Empty)
				return string.Empty;

			// Use language sensitive culture
			CultureInfo culture;
			string dateTimeFormatString;
			if (language == Language.French)
			{
				// Passing false ignores the user's regional overrides, so the parsed format
				// depends only on the named culture.
				culture = new CultureInfo("fr-FR", false);
				dateTimeFormatString = "d"; // "dd/MM/yyyy";
			}
			else
			{
				// The English path parses with the en-US culture, because every language other than
				// French lands here.
				culture = new CultureInfo("en-US", false);
				dateTimeFormatString = "d"; // "MM/dd/yyyy";
			}

			string[] _split;
			string _day, _month, _year;
			string[] _month_split;
			int _monthLeadingZero;
			string outString;

			try
			{
				// Only one separator is normalised. For example, "19 févr, 2011" becomes "19
				// févr/2011", which splits on the space into ["19", "févr/2011"].
				if (pageDate.Contains(","))
				{
					pageDate = pageDate.Replace(", ", "/");
				}
				else if (pageDate.Contains("."))
				{
					pageDate = pageDate.Replace(".", "/");
				}

				if (language == Language.English)
				{
					_split = pageDate.Split(' ');
					if (_split.Length == 2)
					{
						_day = string.Empty; _month = string.Empty;
						_year = _split[0].Substring(0, 3);
						if (_split[1].Contains('/'))
						{
							_month_split = _split[1].Split('/');
							_day = _month_split[0].Trim();
							_month = _month_split[1].Trim();
						}
						else if (_split[1].Contains(','))
						{
							_month_split = _split[1].Split(',');
							_day = _month_split[0].Trim();
							_month = _month_split[1].Trim();
						}
						else if (_split[1].Contains(' '))
						{
							_month_split = _split[1].Split(' ');
							_day = _month_split[0].Trim();
							_month = _month_split[1].Trim();
						}

						for (int _loop = 0; _loop < culture.DateTimeFormat.AbbreviatedMonthGenitiveNames.Length; _loop++)
						{
							string _monthValueString = culture.DateTimeFormat.AbbreviatedMonthGenitiveNames[_loop];
							if (pageDate.Contains(_monthValueString))
							{
								_monthLeadingZero = _loop + 1;
								_year = _monthLeadingZero.ToString();
								break;
							}
						}

						pageDate = _year + " " + _day + "/" + _month;

						if (_year == string.Empty)
							return string.Empty;

						if (_day == string.Empty)
							return string.Empty;

						if (_month == string.Empty)
							return string.Empty;

					}
					else if (_split.Length == 3)
					{
						_day = string.Empty; _month = string.Empty; _year = string.Empty;
						_year = _split[0].Substring(0, 3);
						_day = _split[1].Trim();
						_month = _split[2].Trim();
						pageDate = _year + " " + _day + "/" + _month;

						if (_year == string.Empty)
							return string.Empty;

						if (_day == string.Empty)
							return string.Empty;

						if (_month == string.Empty)
							return string.Empty;

					}
					else
						return string.Empty;
				}
				else if (language == Language.French)
				{
					_day = string.Empty; _month = string.Empty; _year = string.Empty;

					//Find out which date format is used. The French date formats are: 7 janv 2011; 19 févr, 2011; 16 marrs 2011; 5 avril, 2011; 1 mai/2011; and 17 juillet-2011
					_split = pageDate.Split(' ');
					if (_split.Length == 2)
					{
						_day = _split[0];
						if (_split[1].Contains('/'))
						{
							_month_split = _split[1].Split('/');
							_month = _month_split[0];
							_year = _month_split[1];
						}
						else if (_split[1].Contains(','))
						{
							_month_split = _split[1].Split(',');
							_month = _month_split[0];
							_year = _month_split[1];
						}
						else if (_split[1].Contains(' '))
						{
							_month_split = _split[1].Split(' ');
							_month = _month_split[0];
							_year = _month_split[1];
						}
					}
					else if (_split.Length == 3)
					{
						_day = _split[0];
						_month = _split[1];
						_year = _split[2];
					}

					for (int _loop = 0; _loop < culture.DateTimeFormat.AbbreviatedMonthGenitiveNames.Length; _loop++)
					{
						string _monthValueString;
						// juin and juillet share the first three letters, so a month whose name
						// starts with "JUI" is matched on four letters ("juin" or "juil") to tell
						// the two apart.
						if (culture.DateTimeFormat.AbbreviatedMonthGenitiveNames[_loop].Substring(0, 3).ToUpper() == "JUI")
							_monthValueString = culture.DateTimeFormat.AbbreviatedMonthGenitiveNames[_loop].Substring(0, 4);
						else
							_monthValueString = culture.DateTimeFormat.AbbreviatedMonthGenitiveNames[_loop].Substring(0, 3);

						if (pageDate.Contains(_monthValueString))
						{
							_monthLeadingZero = _loop + 1;
							_month = _monthLeadingZero.ToString();
							break;
						}
					}

					if (_month == string.Empty)
						return string.Empty;

					if (_day == string.Empty)
						return string.Empty;

					if (_year == string.Empty)
						return string.Empty;

					pageDate = _day + " " + _month + "/" + _year;
				}

				// Convert string to DateTime
				outString = Convert.ToDateTime(pageDate, culture).ToString(dateTimeFormatString);

				// Only the first space-separated token is kept, so any time part a pattern might
				// add is dropped.
				if (outString != string.Empty)
				{
					_split = outString.Split(' ');
					if (_split.Length > 0)
						return _split[0];
					else
						return string.Empty;
				}
				else
					return string.Empty;

			}
			catch
			{
				// Index and substring errors from input with an unexpected shape end up here as
				// well.
				return string.Empty;
			}
		}

		#endregion //PageDate


		#endregion //Date Conversion


		public static string NicID
		{
			get
			{
				NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
				foreach (NetworkInterface nic in nics)
				{
					// The adapter status is not checked, so the first wired adapter in enumeration
					// order wins even when it is down. The result is hex digits with no
					// separators, or "" when no adapter qualifies.
					if (nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
						nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
						nic.NetworkInterfaceType != NetworkInterfaceType.Wireless80211)
					{
						return nic.GetPhysicalAddress().ToString();
					}
				}

				return "";
			}
		}

		public static bool IsNetworkAvailable
		{
			get
			{
				// True when any non-loopback, non-tunnel interface is up. It says nothing about
				// reaching the internet.
				return NetworkInterface.GetIsNetworkAvailable();
			}
		}

		public static bool CanConnectToRalbevikDotNet
		{
			get
			{
				// Make sure the web site can be resolved
				try
				{
					// Only name resolution is tried and no connection is opened. A resolver
					// failure counts as unreachable.
					IPAddress[] IpToRalbevik = System.Net.Dns.GetHostAddresses("www.ralbevik-net.example");
					if (IpToRalbevik.Length > 0 && IpToRalbevik[0].ToString().Trim().Length > 0)
						return true;
					else
						return false;


				}
				catch
				{
					return false;
				}
			}
		}

		public static bool CanConnectToRalbevikDotCom
		{
			get
			{
				// Make sure the web site can be resolved
				try
				{
					Uri webAddress;
					// GetHostAddresses needs a bare host name, so the host is taken from the URL.
					// The raw string is used when it is not an absolute URI.
					string host = Uri.TryCreate(Helpers.RalbevikWebAddress, UriKind.Absolute, out webAddress) ? webAddress.Host : Helpers.RalbevikWebAddress;
					IPAddress[] IpToRalbevik = System.Net.Dns.GetHostAddresses(host);
					if (IpToRalbevik.Length > 0 && IpToRalbevik[0].ToString().Trim().Length > 0)
						return true;
					else
						return false;


				}
				catch
				{
					return false;
				}
			}
		}

		public static bool IsProcessRunning(string processName)
		{
			try
			{
				Process[] processes = Process.GetProcesses();
				foreach (Process p in processes)
				{
					try
					{
						// ProcessName can throw for a process that exits during enumeration. Such
						// a process is skipped.
						string s = p.ProcessName;
						// The whole name must match, ignoring case, so the manager
						// "welderiaDocSvcsMgr" does not count as the service "welderiaDocSvc".
						if (s.ToUpper() == processName.ToUpper())
							return true;
					}
					catch { }
				}
				return false;
			}
			catch
			{
				return false;
			}
		}

		public static bool CloseProcess(string processName)
		{
			try
			{
				Process[] processes = Process.GetProcesses();
				foreach (Process p in processes)
				{
					try
					{
						string s = p.ProcessName;
						// Like IsProcessRunning, this needs an exact case-insensitive name. Only
						// the first matching process is asked to close, and true means the request
						// was sent, not that the process exited.
						if (s.ToUpper() == processName.ToUpper())
						{
							// Normal application exit call.
							p.CloseMainWindow();

							return true;
						}
					}
					catch { }
				}

				return false;
			}
			catch
			{
				return false;
			}
		}

		public static bool IstelroLorRunning
		{
			get
			{
				return IsProcessRunning(_telroLorProcessName);
			}
		}

		public static bool IsobdaLorsManagerRunning
		{
			get
			{
				return IsProcessRunning(_obdaLorsManagerProcessName);
			}
		}

		public static bool PingAddress(string address)
		{
			Ping pingSender = new Ping();

			// Create a buffer of data to be transmitted.
			string data = "Hello from Ralbevik Limited!";
			// ASCII gives a 28-byte payload, small enough to pass with DontFragment set.
			byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);
			// A 128 ms timeout. Send blocks the caller, and its exceptions, for example from an
			// unresolvable host, are not caught here.
			int timeout = 128;

			// Create Options for Ping
			PingOptions options = new PingOptions();
			options.DontFragment = true;

			// Send the ping
			PingReply reply = pingSender.Send(address, timeout, buffer, options);

			// Evaluate and respond to the result
			if (reply.Status == IPStatus.Success)
				return true;
			else
				return false;
		}























		public class NetworkBrowser
		{

			#region Machine Identification

			/// <summary>
			/// Local machine name.
			/// </summary>
			public static string LocalHostServiceMachineName()
			{
				try
				{
					string name = Dns.GetHostName();
					// Falls back to "localhost" when the host name is empty or cannot be read.
					if (string.IsNullOrEmpty(name))
						return DefaultMachineName;
					else
						return name;
				}
				catch (Exception)
				{
					return DefaultMachineName;
				}
			}

			/// <summary>
			/// Local Machine Full Name
			/// </summary>
			public static string FullComputerName()
			{
				try
				{
					return LocalHostServiceMachineName();
				}
				catch
				{
					return DefaultMachineName;
				}
			}

			#endregion //Machine Identification

			#region Machines

			/// <summary>
			/// Async version of NetworkMachines()
			/// </summary>
			public static async Task<List<string>> NetworkMachinesAsync()
			{
				// Runs the blocking directory and WMI lookups on a pool thread so a UI caller is
				// not held up.
				return await Task.Run(() => { return NetworkMachines(); });
			}

			/// <summary>
			/// List of machines on local network.
			/// </summary>
			public static List<string> NetworkMachines()
			{
				string domainName;

				// check if we're a domain member
				if (IsDomainMember())
				{
					// default to querying this machine's domain
					// use a different domain if you want
					domainName = DomainName();
					// Domain membership takes precedence, so a workgroup is listed only for
					// machines not in a domain.
					return DomainMachines(domainName);
				}

				// check if we're a workgroup member
				string workgroup = WorkgroupName();
				if (!string.IsNullOrEmpty(workgroup))
				{
					return WorkgroupMachines(workgroup);
				}
				else
				{
					return new List<string>();
				}
			}

			/// <summary>
			/// Async version of DomainMachines()
			/// </summary>
			public static async Task<List<string>> DomainMachinesAsync(string domainName)
			{
				return await Task.Run(() => { return DomainMachines(domainName); });
			}

			/// <summary>
			/// List of machines on current domain.
			/// </summary>
			public static List<string> DomainMachines(string domainName)
			{
				List<string> list = new List<string>();

				try
				{
					using (DirectoryEntry myDirEnt = new DirectoryEntry("LDAP://" + domainName))
					{
						myDirEnt.Children.SchemaFilter.Add("computer");
						foreach (DirectoryEntry computerEntry in myDirEnt.Children)
						{
							string machineName = computerEntry.Name;
							// A bare entry name gets the domain appended. For example, "PC01" in
							// "corp.local" becomes "PC01.corp.local".
							if (machineName.Contains(domainName) == false)
								machineName += "." + domainName;

							list.Add(machineName);
						}
					}

					return list;
				}
				catch
				{
					// On failure, whatever machines were collected before the error are still
					// returned.
					return list;
				}
			}

			/// <summary>
			/// Async version of WorkgroupMachines()
			/// </summary>
			public static async Task<List<string>> WorkgroupMachinesAsync(string workgroupName)
			{
				return await Task.Run(() => { return WorkgroupMachines(workgroupName); });
			}

			/// <summary>
			/// List of machines on current workgroup.
			/// </summary>
			public static List<string> WorkgroupMachines(string workgroupName)
			{
				List<string> list = new List<string>();
				try
				{
					using (DirectoryEntry myDirEnt = new DirectoryEntry("WinNT://" + workgroupName))
					{
						myDirEnt.Children.SchemaFilter.Add("computer");
						foreach (DirectoryEntry computerEntry in myDirEnt.Children)
						{
							list.Add(computerEntry.Name);
						}
					}
					return list;
				}
				catch
				{
					return list;
				}
			}

			#endregion //Machines

			#region Machine Identification

			/// <summary>
			/// Boolean indicating we're a domain member
			/// </summary>
			public static bool IsDomainMember()
			{
				try
				{
					// The WMI instance is keyed by the local host name, with "localhost" as the
					// fallback.
					using (ManagementObject ManObj = new ManagementObject(string.Format("Win32_ComputerSystem.Name='{0}'", NetworkBrowser.FullComputerName())))
					{
						ManObj.Get();
						ushort DomainRole = (ushort)ManObj["DomainRole"];
						// DomainRole 0 and 2 are standalone workstation and server. Every other
						// role counts as joined to a domain.
						return ((DomainRole == 0) || (DomainRole == 2)) == false;
					}
				}
				catch
				{
					return false;
				}
			}

			/// <summary>
			/// Current Domain Name. Checks for domain membership first.
			/// </summary>
			public static string DomainName()
			{
				try
				{
					// This costs a second WMI query, and a non-member always gets an empty string.
					if (IsDomainMember() == false)
						return string.Empty;

					using (ManagementObject ManObj = new ManagementObject(string.Format("Win32_ComputerSystem.Name='{0}'", NetworkBrowser.FullComputerName())))
					{
						ManObj.Get();
						return ManObj["Domain"].ToString();
					}
				}
				catch
				{
					return string.Empty;
				}
			}

			/// <summary>
			/// Current Workgroup Name
			/// </summary>
			public static string WorkgroupName()
			{
				try
				{
					using (ManagementObject ManObj = new ManagementObject(string.Format("Win32_ComputerSystem.Name='{0}'", NetworkBrowser.FullComputerName())))
					{
						ManObj.Get();
						// Any failure reading the name returns empty, which makes NetworkMachines
						// return an empty list.
						return ManObj["Workgroup"].ToString();
					}
				}
				catch
				{
					return string.Empty;
				}
			}

			#endregion // Machine Identification
		}


	}
}
