/*
 * Record of one user login with service and price region held as ints, order number, drive, user
 * identity, machine, login time and last ping; it does not derive from EventArgs.
 */
namespace obdaLor.Model.HostService
{
    using System;

    public class UserLoginEventArgs
    {
        public int iService { get; set; }
        public int iPriceRegion { get; set; }
        public int OrderNumber { get; set; }
        public string DriveLetter { get; set; }
        public string UID { get; set; }
        public string UserName { get; set; }
        public string MachineName { get; set; }
        public DateTime LoginDate { get; set; }
        public DateTime LastPing { get; set; }
    }
}
