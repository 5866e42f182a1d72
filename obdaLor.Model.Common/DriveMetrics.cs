using System;
using System.Management;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using Utils = obdaLor.Model.Common.Utils;

namespace obdaLor.Model.Common
{
	/// <summary>
	/// Class:	obdaLor.Model.Common
	/// File: DriveMetrics.cs
	/// 
	/// using management classes and reading drive serial number
	/// variables for drive enumeration and serial number of drive
	/// helper functions for localized lookup of this and other drives
	/// 
	/// </summary>
	public class DriveMetrics
	{

		/// <summary>
		/// Takes the last backslash-separated segment of a PnP device ID and keeps only the text
		/// before its first '&amp;'. For example, "USBSTOR\DISK&amp;VEN_X\ABC123&amp;0" gives
		/// "ABC123". A string with no backslash or no '&amp;' is used whole. A null ID throws, and
		/// the caller sees it wrapped.
		/// </summary>
		private static string parseSerialFromDeviceID(string deviceId)
		{
			try
			{

				string[] splitDeviceId = deviceId.Split('\\');
				int arrayLen = splitDeviceId.Length - 1;
				string[] splitDeviceIdPieces = splitDeviceId[arrayLen].Split('&');
				string serialNumber = splitDeviceIdPieces[0];
				return serialNumber;

			}
			catch (Exception e)
			{
				throw new Exception("Error parsing serial number from device ID.", e);
			}
		}

		/// <summary>
		/// Takes the last backslash-separated segment and removes every '&amp;' rather than cutting
		/// at the first one. For example, "SD\DISK\AB&amp;CD&amp;0" gives "ABCD0".
		/// </summary>
		private static string parseSerialFromSDDeviceID(string deviceId)
		{
			try
			{

				string[] splitDeviceId = deviceId.Split('\\');
				int arrayLen = splitDeviceId.Length - 1;
				string serialNumber = splitDeviceId[arrayLen];
				return serialNumber.Replace("&", "");

			}
			catch (Exception e)
			{
				throw new Exception("Error parsing serial number from SD device ID.", e);
			}
		}

		/// <summary>
		/// Returns the text between the first two double quotes. If there are no quotes, IndexOf
		/// gives -1 for both, and Substring(0, -1) throws. With only one quote, the length is
		/// negative and it throws as well. The callers catch this per mapping object.
		/// </summary>
		private static string getValueInQuotes(string inValue)
		{
			string retVal = "";
			int posFirstQuote = 0;
			int posSecondQuote = 0; ;

			posFirstQuote = inValue.IndexOf("\"");
			posSecondQuote = inValue.IndexOf("\"", posFirstQuote + 1);

			retVal = inValue.Substring(posFirstQuote + 1, posSecondQuote - posFirstQuote - 1);

			return retVal;
		}

		/// <summary>
		/// Gets drive serial number.
		/// </summary>
		/// <param name="driveLetter">Drive letter.</param>
		/// <returns>The the drive serial number. If none is found, the entire computer name
		/// is returned.</returns>
		public static string DriveSerialNumber(string driveLetter)
		{
			// Every failure path returns the full computer name in place of a drive serial. So
			// callers always get a non-empty identifier, though they cannot tell whether it came
			// from the drive or the machine.
			try
			{
				DriveDescription retVal = GetDriveDescription(driveLetter);
				if (retVal != null)
				{
					if (retVal.Error != null)
					{
						return Helpers.NetworkBrowser.FullComputerName();
					}
					else
					{
						if (String.IsNullOrEmpty(retVal.DriveSerialNumber))
						{
							return Helpers.NetworkBrowser.FullComputerName();
						}
						else
						{
							return retVal.DriveSerialNumber;
						}
					}
				}
				else
				{
					return Helpers.NetworkBrowser.FullComputerName();
				}
			}
			catch
			{
				return Helpers.NetworkBrowser.FullComputerName();
			}
		}

		/// <summary>
		/// Gets the drive description.
		/// </summary>
		/// <param name="driveLetter">Drive letter.</param>
		/// <returns>Device description</returns>
		public static DriveDescription GetDriveDescription(string driveLetter)
		{
			try
			{
				// The DriveInfo constructor throws on an unrecognised letter. The catch below
				// turns that into a DriveDescription with Error set instead of rethrowing.
				DriveInfo driveInfo = new DriveInfo(driveLetter.ToUpper());
				DriveDescription retVal = GetDriveDescription(driveInfo);
				// This overload logs errors to the system event log itself. The DriveInfo overload
				// does not, so callers of that overload must log on their own.
				if (retVal.Error != null)
				{
					string desc = "";
					desc = string.Format("welderia error retrieving drive description for drive {0}.", retVal.DriveLetter);
					desc += retVal.Error.Message;
					if (retVal.Error.InnerException != null)
					{
						desc += retVal.Error.InnerException.Message;
					}

					SystemEventLog.WriteEntry(desc, System.Diagnostics.EventLogEntryType.Error);
				}
				return retVal;
			}
			catch (Exception e)
			{
				DriveDescription driveDescription = new DriveDescription
				{
					DriveLetter = driveLetter.ToUpper(),
					Error = new Exception("Could not retrieve drive information.", e)
				};
				return driveDescription;
			}
		}

		/// <summary>
		/// Gets the drive description.
		/// </summary>
		/// <param name="driveInfo">The drive info.</param>
		/// <returns></returns>
		static public DriveDescription GetDriveDescription(DriveInfo driveInfo)
		{
			string driveNum = "";
			// Here the drive letter is the name with every backslash removed, for example "C:\"
			// becomes "C:". It is used only for the description returned on early exits.
			string driveLetter = driveInfo.Name.Replace("\\", "").ToUpper();
			DriveDescription driveDescription = new DriveDescription { DriveLetter = driveLetter };

			// Don't know how to enumerate all partition types. Just check for know partition types
			// and return an error if unknown.
			if (driveInfo.DriveType == DriveType.CDRom)
			{
				driveDescription.Error = new Exception("CDRom drive detected.");
				return driveDescription;
			}

			if (driveInfo.DriveType == DriveType.Network)
			{
				driveDescription.Error = new Exception("Network drive detected.");
				return driveDescription;
			}
			if (driveInfo.DriveType == DriveType.NoRootDirectory)
			{
				driveDescription.Error = new Exception("No root detected.");
				return driveDescription;
			}
			if (driveInfo.DriveType == DriveType.Ram)
			{
				driveDescription.Error = new Exception("Ram drive detected.");
				return driveDescription;
			}
			// no use for unknown since it can't be determined
			if (driveInfo.DriveType == DriveType.Unknown)
			{
				driveDescription.Error = new Exception("Drive type is unknown.");
				return driveDescription;
			}
			if (!driveInfo.IsReady) // can't help you without a filesystem
			{
				driveDescription.Error = new Exception("Drive is not ready.");
				return driveDescription;
			}

			// TrimEnd removes only trailing backslashes, so "C:\" becomes "C:". That is the form
			// found in the quoted Dependent value of Win32_LogicalDiskToPartition.
			driveLetter = driveInfo.Name.TrimEnd(new char[] { '\\' }); // have to remove the backslash,just for compatibility with the way it was being done eariler
			ManagementObjectSearcher driveMapQueryresults = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDiskToPartition");
			try
			{
				// Each Win32_LogicalDiskToPartition row links a quoted partition path (Antecedent)
				// to a quoted logical disk (Dependent). Rows for other letters are skipped, but
				// driveNum is still parsed for every row first. A row whose partition text is too
				// short therefore throws and ends the whole lookup through the outer catch.
				foreach (ManagementObject driveMapObject in driveMapQueryresults.Get())
				{
					if (driveMapObject != null)
					{
						try
						{
							string[] driveMapPartition = null;
							string driveMapLetter = driveMapObject["Dependent"] == null ? "" : getValueInQuotes(driveMapObject["Dependent"].ToString());

							if (driveMapLetter == "") continue; // incomplete attempt to map, move on
							driveMapPartition = driveMapObject["Antecedent"] == null ? new string[0] : getValueInQuotes(driveMapObject["Antecedent"].ToString()).Split(',');

							if (driveMapPartition.Length == 0) continue;

							// Remove(0, 6) drops the first six characters of the first
							// comma-separated piece of the partition name. In the standard "Disk
							// #0, Partition #1" this leaves "0", which matches
							// "\\.\PHYSICALDRIVE0" below.
							driveNum = driveMapPartition[0].Remove(0, 6).Trim();

							if (driveLetter != driveMapLetter) continue; // not for us

							// Every physical disk is visited, but only the one behind this drive
							// sets the type and serial. The last branch takes that disk when no
							// other branch, the SD one included, has.
							ManagementObjectSearcher physicalDiskQueryResults = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
							foreach (ManagementObject physDisk in physicalDiskQueryResults.Get())
							{
								if (physDisk != null)
								{
									try
									{

										string physicalDriveName = physDisk["Name"] == null ? "" : physDisk["Name"].ToString();

										if (physicalDriveName == "") continue; // incomplete attempt to find a drive, move on

										string physicalDriveDeviceID = physDisk["PNPDeviceID"] == null ? "" : physDisk["PNPDeviceID"].ToString();

										// Substring runs only for a non-empty device ID of the
										// matching disk.
										if ((physicalDriveDeviceID != "" && physicalDriveName == "\\\\.\\PHYSICALDRIVE" + driveNum) && physicalDriveDeviceID.Substring(0, 2).ToUpper() == "SD")
										{
											driveDescription.DriveTypeID = DriveTypeID.SD;
											driveDescription.DriveSerialNumber = parseSerialFromSDDeviceID(physicalDriveDeviceID);
										}

										string physicalDriveInterfaceType = physDisk["InterfaceType"] == null ? "" : physDisk["InterfaceType"].ToString();

										// IDE, SCSI and HDC disks use the volume serial of the
										// logical disk, not a hardware serial. USB disks use the
										// segment parsed from the PnP device ID.
										if (physicalDriveName == "\\\\.\\PHYSICALDRIVE" + driveNum & physicalDriveInterfaceType == "IDE")
										{
											driveDescription.DriveTypeID = DriveTypeID.IDE;
											driveDescription.DriveSerialNumber = DriveVolitileSerialNumber(driveLetter);
										}
										else if (physicalDriveName == "\\\\.\\PHYSICALDRIVE" + driveNum & physicalDriveInterfaceType == "USB")
										{
											driveDescription.DriveTypeID = DriveTypeID.USB;
											driveDescription.DriveSerialNumber = parseSerialFromDeviceID(physDisk["PNPDeviceID"].ToString());
										}
										else if (physicalDriveName == "\\\\.\\PHYSICALDRIVE" + driveNum & physicalDriveInterfaceType == "SCSI")
										{
											driveDescription.DriveTypeID = DriveTypeID.SCSI;
											driveDescription.DriveSerialNumber = DriveVolitileSerialNumber(driveLetter);
										}

										else if (physicalDriveName == "\\\\.\\PHYSICALDRIVE" + driveNum & physicalDriveInterfaceType == "HDC")
										{
											driveDescription.DriveTypeID = DriveTypeID.HDC;
											driveDescription.DriveSerialNumber = DriveVolitileSerialNumber(driveLetter);

										}
										else if (physicalDriveName == "\\\\.\\PHYSICALDRIVE" + driveNum && driveDescription.DriveTypeID != DriveTypeID.SD)
										{
											driveDescription.DriveTypeID = DriveTypeID.SD;
											driveDescription.DriveSerialNumber = DriveVolitileSerialNumber(driveLetter);

										}
										// An empty serial is replaced with the computer name, so a
										// successful lookup never leaves DriveSerialNumber empty.
										if (String.IsNullOrEmpty(driveDescription.DriveSerialNumber))
										{
											driveDescription.DriveSerialNumber = Helpers.NetworkBrowser.FullComputerName();
										}
									}
									catch (Exception e)
									{
										// Building this message reads several WMI properties again
										// and calls ToString on them. If any of them is null, a
										// new exception escapes to the outer per-row catch, and
										// this detail is lost.
										string errMsg = "";
										errMsg = "Error enumerating management object." + Environment.NewLine;
										errMsg = errMsg + "Disk Name: " + physDisk["Name"].ToString() + Environment.NewLine;
										errMsg = errMsg + "PNPDeviceID: " + physDisk["PNPDeviceID"].ToString() + Environment.NewLine;
										errMsg = errMsg + "Drive Serial Number: " + parseSerialFromSDDeviceID(physDisk["PNPDeviceID"].ToString()) + Environment.NewLine;
										errMsg = errMsg + "Interface Type: " + physDisk["InterfaceType"].ToString() + Environment.NewLine;
										errMsg = errMsg + "Message Detail: " + e.Message + Environment.NewLine;
										if (e.InnerException != null)
										{
											errMsg = errMsg + "Inner Message Detail: " + e.InnerException.Message + Environment.NewLine;
										}

										driveDescription.Error = new Exception(errMsg, e);
										return driveDescription;
									}
								}
							}




						}
						catch (Exception e)
						{
							string errMsg = "";
							errMsg = "Error enumerating drive properties." + Environment.NewLine;
							errMsg = errMsg + "Drive Letter: " + driveLetter + Environment.NewLine;
							errMsg = errMsg + "Drive Number: " + driveNum + Environment.NewLine;
							errMsg = errMsg + "Class Path: " + driveMapObject.ClassPath.ToString() + Environment.NewLine;
							errMsg = errMsg + "Management Object Path: " + driveMapObject.Path.ToString() + Environment.NewLine;
							errMsg = errMsg + e.Message + Environment.NewLine;
							if (e.InnerException != null)
							{
								errMsg = errMsg + e.InnerException.Message + Environment.NewLine;
							}

							// Only the message text is kept here. The caught exception is not
							// attached as the inner exception, so its stack trace is lost.
							driveDescription.Error = new Exception(errMsg);

							return driveDescription;
						}
					}
				}

			}
			catch (Exception ex)
			{
				{
					driveDescription.Error = ex;
					return driveDescription;
				}
			}

			return driveDescription;

		}

		/// <summary>
		/// Gets the drive descriptions.
		/// </summary>
		/// <value>The get drive descriptions.</value>
		public static DriveDescriptionList GetDriveDescriptions
		{
			// Each call enumerates every drive again and runs WMI queries. Drives with an Error
			// are logged and left out, so the list holds only drives that were resolved.
			get
			{
				DriveDescriptionList driveDescriptions = new DriveDescriptionList();
				try
				{

					DriveInfo[] drives = DriveInfo.GetDrives();
					foreach (DriveInfo drive in drives)
					{
						DriveDescription driveDesc = GetDriveDescription(drive);
						if (driveDesc.Error != null)
						{
							string desc = "";
							desc = string.Format("welderia error retrieving drive description for drive {0}.", driveDesc.DriveLetter);
							desc += driveDesc.Error.Message;
							if (driveDesc.Error.InnerException != null)
							{
								desc += driveDesc.Error.InnerException.Message;
							}

							SystemEventLog.WriteEntry(desc, System.Diagnostics.EventLogEntryType.Error);
						}
						else
						{
							driveDescriptions.Add(driveDesc);
						}
					}
					return driveDescriptions;
				}
				catch (Exception ex)
				{
					// A failure in drive enumeration itself shows a message box marked
					// ServiceNotification, so it can appear even when no user session is
					// interactive. The list built so far is still returned.
					string msg = String.Format(Utils.GetResourceString(393) + " {0}", ex.Message);
					System.Windows.MessageBox.Show(msg, Utils.GetResourceString(394), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error, System.Windows.MessageBoxResult.OK, System.Windows.MessageBoxOptions.ServiceNotification);
					return driveDescriptions;
				}
			}
		}

		/// <summary>
		/// Looks up the Win32_LogicalDisk whose Name equals the given letter after backslashes are
		/// removed and it is upper-cased, for example "c:\" becomes "C:". It returns an empty
		/// string when there is no match or no serial.
		/// </summary>
		private static string DriveVolitileSerialNumber(string driveLetter)
		{
			ManagementClass mgmtClass = new ManagementClass("Win32_LogicalDisk");
			ManagementObjectCollection mgmtObjCol = mgmtClass.GetInstances();

			try
			{
				driveLetter = driveLetter.Replace("\\", "").ToUpper();

				if (mgmtObjCol.Count == 0)
				{
					return string.Empty;
				}
				else
				{
					foreach (ManagementObject mgmtObj in mgmtObjCol)
					{
						object name = mgmtObj.Properties["Name"].Value;
						if (name != null)
						{
							string nameProperty = name.ToString();
							if (nameProperty.Trim().Length > 0)
							{
								if (driveLetter == nameProperty)
								{
									object serialNumber = mgmtObj.Properties["VolumeSerialNumber"].Value;
									if (serialNumber != null)
									{
										string serialNumberProperty = serialNumber.ToString();
										if (serialNumberProperty.Trim().Length > 0)
										{
											// sucess, we found it
											return serialNumberProperty;
										}
									}
								}
							}
						}
					}
					return string.Empty;
				}
			}
			catch (Exception e)
			{
				throw new Exception("Error determining volitile drive serial number.", e);
			}

		}

		/// <summary>
		/// Drive description list.
		/// </summary>
		public class DriveDescriptionList : List<DriveDescription>
		{
			/// <summary>
			/// Initializes a new instance of the <see cref="DriveDescriptionList"/> class.
			/// </summary>
			public DriveDescriptionList()
				: base()
			{
			}
			/// <summary>
			/// Finds the specified drive description.
			/// </summary>
			/// <param name="driveDescription">The drive description.</param>
			/// <returns></returns>
			public int Find(DriveDescription driveDescription)
			{
				for (int i = 0; i < this.Count; i++)
				{
					DriveDescription desc = this[i];
					if (desc.DriveSerialNumber == driveDescription.DriveSerialNumber)
					{
						return i;
					}
				}
				return -1;
			}
			/// <summary>
			/// Finds for the specified drive serial number.
			/// </summary>
			/// <param name="driveSerialNumber">The drive serial number.</param>
			/// <returns></returns>
			public int Find(string driveSerialNumber)
			{
				int retVal = -1;
				for (int i = 0; i < this.Count; i++)
				{
					DriveDescription desc = this[i];
					if (desc.DriveSerialNumber == driveSerialNumber)
					{
						return i;
					}
				}
				return retVal;
			}
		}

		/// <summary>
		/// Drive description.
		/// </summary>
		[Serializable]
		public class DriveDescription
		{
			/// <summary>
			/// Initializes a new instance of the <see cref="DriveDescription"/> class.
			/// </summary>
			public DriveDescription()
			{
				// Every field starts non-null except Error. A null Error is what callers use to
				// mean success.
				this.DriveLetter = string.Empty;
				this.DriveTypeID = DriveTypeID.Empty;
				this.DriveSerialNumber = string.Empty;
				this.Error = null;
			}
			/// <summary>
			/// Initializes a new instance of the <see cref="DriveDescription"/> class.
			/// </summary>
			/// <param name="driveLetter">The drive letter.</param>
			/// <param name="driveTypeID">The drive type ID.</param>
			/// <param name="driveSerialNumber">The drive serial number.</param>
			public DriveDescription(string driveLetter, DriveTypeID driveTypeID, string driveSerialNumber)
			{
				this.DriveLetter = driveLetter;
				this.DriveTypeID = driveTypeID;
				this.DriveSerialNumber = driveSerialNumber;
				this.Error = null;
			}
			/// <summary>
			/// Gets or sets the drive letter.
			/// </summary>
			/// <value>The drive letter.</value>
			public string DriveLetter { get; set; }
			/// <summary>
			/// Gets or sets the drive type ID.
			/// </summary>
			/// <value>The drive type ID.</value>
			public DriveTypeID DriveTypeID { get; set; }
			/// <summary>
			/// Gets or sets the drive serial number.
			/// </summary>
			/// <value>The drive serial number.</value>
			public string DriveSerialNumber { get; set; }
			/// <summary>
			/// Gets or sets the error.
			/// </summary>
			/// <value>The error.</value>
			public Exception Error { get; set; }

			/// <summary>
			/// Returns a <see cref="System.String"/> that represents this instance.
			/// </summary>
			/// <returns>
			/// A <see cref="System.String"/> that represents this instance.
			/// </returns>
			public override string ToString()
			{
				return this.DriveLetter;
			}
		}

		/// <summary>
		/// Drive type ID.
		/// </summary>
		public enum DriveTypeID
		{
			Empty,
			IDE,
			USB,
			SD,
			SCSI,
			HDC,
			Unknown
		}
	}
}
