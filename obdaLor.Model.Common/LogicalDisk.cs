using System;
using System.Management;

namespace obdaLor.Model.Common
{
	/// <summary>
	/// Class to read and get the volume serial number of
	/// a local drive
	/// </summary>
	public class LogicalDisk
	{

		/// <summary>
		/// Constant value for our area of interest
		/// </summary>
		public const string WIN32LOGICALDISK = "Win32_LogicalDisk";
		private ManagementClass _baseClass;
		public ManagementObjectCollection	Instances;

		/// <summary>
		/// Instances are fetched once, at construction. Later reads of LocalVolumeSerialNumber do
		/// not see drives added after that.
		/// </summary>
		public LogicalDisk()
		{
			_baseClass = new ManagementClass(WIN32LOGICALDISK);	
			Instances  = _baseClass.GetInstances();
		}

		public string LocalVolumeSerialNumber
		{
			get 
			{
				string retVal = string.Empty ;

				try
				{
					if (Instances.Count == 0)
					{
						throw new Exception("No instances of Win32 Logical Disk");
					}

					foreach ( ManagementObject o in Instances)
					{
						// This takes the serial of the first enumerated disk whose DriveType is 3,
						// which is a local fixed disk in Win32_LogicalDisk. Any exception,
						// including a null serial, gives an empty result.
						if (retVal == string.Empty)
						{
							int	val = System.Convert.ToInt32(o.Properties["DriveType"].Value) ;

							if (val == 3)
							{
								retVal = o.Properties["VolumeSerialNumber"].Value.ToString() ;
							}
						}
					}
				}
				catch
				{
					return string.Empty ;
				}

				// default will return an empty string
				// which will cause the calling programme to try
				// another method of getting the drive serial no.
				return retVal ;

			}

		}
	}
}
