/*
 * Wraps one service subscription (license, root path, service and price region) around a DataCore
 * database and passes that database's notifications on to its own subscribers. LoadDatabase builds
 * the DataCore from the drive letter of RootPath, wires its connection-pool, login and logout
 * events to private handlers, then raises OnDatabaseLoaded. Those handlers repackage each
 * notification into this class's own event argument types. GetEmbeddedDatabaseProfile copies the
 * stored order and license settings into an EmbeddedDatabaseProfile snapshot, and CloseDatabase
 * closes the connections. Equality through IEquatable compares only service and region.
 */
using System;
using System.Collections.Generic;
using System.IO;
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;
using Enums = obdaLor.Model.Common.Enums;
using static obdaLor.Model.DataAccess.SqlCeData.Database;

namespace obdaLor.Model.DataAccess
{
    public class ModelServiceSubscriptionData : IEquatable<ModelServiceSubscriptionData>
    {
        /// <summary>
        /// Backing store for Database; it stays null until it is passed to the five-argument
        /// constructor, assigned through Database or created by LoadDatabase.
        /// IsDatabaseInitialized, GetEmbeddedDatabaseProfile and CloseDatabase each cope with it
        /// being null, and the login and logout handlers only run after LoadDatabase has set it.
        /// </summary>
        private DataCore _database;
        /// <summary>
        /// Set to true by RaiseOnDatabaseLoaded and never reset to false anywhere in this class.
        /// </summary>
        public bool IsDatabaseLoaded;

        #region Database Connection Pool Tracking Items

        public class OnDatabaseConnectionPoolChangedEventArgs
        {
            public int ConnectionsCount { get; set; }
        }

        public delegate void OnDatabaseConnectionPoolChangedEventHandler(OnDatabaseConnectionPoolChangedEventArgs e);

        public event OnDatabaseConnectionPoolChangedEventHandler OnDatabaseConnectionPoolChanged;

        private void RaiseOnDatabaseConnectionPoolChanged(OnDatabaseConnectionPoolChangedEventArgs args)
        {
            // Copying the delegate to a local before the null check means a subscriber removed by
            // another thread between the check and the call cannot cause a null invocation.
            var handler = OnDatabaseConnectionPoolChanged;

            if (handler != null) handler(args);
        }

        #endregion

        #region Database Login Tracking Items

        public class OnDatabaseLoginEventArgs
        {
            public List<string> Users { get; set; }
        }

        public delegate void OnDatabaseLoginEventHandler(OnDatabaseLoginEventArgs e);

        public event OnDatabaseLoginEventHandler OnDatabaseLogin;

        private void RaiseOnDatabaseLogin(OnDatabaseLoginEventArgs args)
        {
            var handler = OnDatabaseLogin;

            if (handler != null) handler(args);
        }

        #endregion

        #region Database Logout Tracking Items

        public class OnDatabaseLogoutEventArgs
        {
            public List<string> Users { get; set; }
        }

        public delegate void OnDatabaseLogoutEventHandler(OnDatabaseLogoutEventArgs e);

        public event OnDatabaseLogoutEventHandler OnDatabaseLogout;

        private void RaiseOnDatabaseLogout(OnDatabaseLogoutEventArgs args)
        {
            var handler = OnDatabaseLogout;

            if (handler != null) handler(args);
        }

        #endregion

        #region Database Loaded Event Tracking Items

        public delegate void OnDatabaseLoadedEventHandler(EventArgs e);

        public event OnDatabaseLoadedEventHandler OnDatabaseLoaded;

        private void RaiseOnDatabaseLoaded(EventArgs args)
        {
            // Set before the handlers are invoked so that a handler reading IsDatabaseLoaded
            // already sees true; it is set even when nobody is subscribed.
            IsDatabaseLoaded = true;

            var handler = OnDatabaseLoaded;

            if (handler != null) handler(args);
        }

        #endregion

        #region Embedded Database Profile

        /// <summary>
        /// Simple container to hold the Embedded Database profile.
        /// </summary>
        public class EmbeddedDatabaseProfile
        {
            /// <summary>
            /// Service and Region are stored as the enum member names, and Path is read from the
            /// DataCore's engine, so dataCore and its Database.DatabaseEngine must be non-null; the
            /// remaining properties are filled by the caller through an object initializer.
            /// </summary>
            public EmbeddedDatabaseProfile(Enums.Service eService, Enums.PriceRegion ePriceRegion,DataCore dataCore)
            {
                Service = eService.ToString();
                Region = ePriceRegion.ToString();

                Path = dataCore.Database.DatabaseEngine.DatabasePath;
            }

            /// <summary>
            /// Produces a header line with the path followed by one "Name=value" line per property,
            /// each ending in Environment.NewLine; the dates use the current culture's default
            /// DateTime formatting.
            /// </summary>
            public override string ToString()
            {
                var text = string.Empty;

                text += string.Format("Embedded Database Profile @ {0}:", Path) + Environment.NewLine;
                text += string.Format("Service={0}", Service) + Environment.NewLine;
                text += string.Format("Region={0}", Region) + Environment.NewLine;
                text += string.Format("License={0}", License) + Environment.NewLine;
                text += string.Format("Order Number={0}", OrderNumber) + Environment.NewLine;
                text += string.Format("Max Users={0}", MaxUsers) + Environment.NewLine;
                text += string.Format("Term Start={0}", StartDate) + Environment.NewLine;
                text += string.Format("Term Expiry={0}", ExpiryDate) + Environment.NewLine;
                text += string.Format("Last Update={0}", LastUpdate) + Environment.NewLine;
                text += string.Format("Last Update Check={0}", LastUpdateCheck) + Environment.NewLine;

                return text;
            }

            public string Service { get; set; }
            public string Region { get; set; }
            public string Path { get; set; }
            public string License { get; set; }
            public int OrderNumber { get; set; }
            public int MaxUsers { get; set; }
            public DateTime StartDate { get; set; }
            public DateTime ExpiryDate { get; set; }
            public DateTime LastUpdate { get; set; }
            public DateTime LastUpdateCheck { get; set; }
        }

        #endregion

        public string License { get; set; }
        public string RootPath { get; set; }
        /// <summary>
        /// Takes the first two characters of RootPath, e.g. a RootPath of "E:\Data" gives "E:"; a
        /// null or empty RootPath gives an empty string, which LoadDatabase then passes to
        /// DataCore.
        /// </summary>
        public string DriveLetter
        {
            get
            {
                if (string.IsNullOrEmpty(RootPath))
                {
                    return string.Empty;
                }

                return RootPath.Substring(0, 2); //First two characters represent Drive Letter  
            }
        }

        public Enums.Service eService { get; set; }
        public Enums.PriceRegion ePriceRegion { get; set; }

        /// <summary>
        /// True only when a DataCore has been assigned and its Database.DatabaseEngine exists; it
        /// does not test whether a connection can be opened, which GetEmbeddedDatabaseProfile
        /// checks through CanConnect.
        /// </summary>
        public bool IsDatabaseInitialized
        {
            get
            {
                if (_database == null)
                {
                    return false;
                }

                if (_database.Database.DatabaseEngine == null)
                {
                    return false;
                }

                return true;
            }
        }
        public DataCore Database
        {
            get { return _database; }
            // Assigning here does not subscribe to the DataCore's events or raise
            // OnDatabaseLoaded; only LoadDatabase does that.
            set
            {
                _database = value;
            }
        }

        public ModelServiceSubscriptionData(string license, Enums.Service service, Enums.PriceRegion priceRegion)
        {
            License = license;
            eService = service;
            ePriceRegion = priceRegion;
        }

        /// <summary>
        /// The parameter named _database shadows the field, so the field has to be written as
        /// this._database.
        /// </summary>
        public ModelServiceSubscriptionData(string license, string rootPath, Enums.Service service, Enums.PriceRegion priceRegion, DataCore _database) : this(license, service, priceRegion)
        {
            RootPath = rootPath;
            this._database = _database;
        }

        /// <summary>
        /// Leaves the DataCore null, so LoadDatabase has to be called before the profile or the
        /// database events become available.
        /// </summary>
        public ModelServiceSubscriptionData(string license, string rootPath, Enums.Service service, Enums.PriceRegion priceRegion) : this(license, rootPath, service, priceRegion, null)
        {

        }

        /// <summary>
        /// Gets Database Profile (Configuration Settings).
        /// </summary>
        /// <returns>Embedded database profile, or null when the database cannot be reached.</returns>
        public EmbeddedDatabaseProfile GetEmbeddedDatabaseProfile()
        {
            try
            {
                // A null _database throws here and the catch turns that into a null result, as
                // does any failure while reading the settings below; when CanConnect is false the
                // result is also null.
                if (_database.Database.CanConnect)
                {
                    var license = _database.Database.License;
                    var tokenGuid = Guid.Empty;
                    // A stored license that does not parse as a GUID is reported as an empty
                    // string, e.g. "abc" becomes "".
                    if (!Guid.TryParse(license, out tokenGuid))
                    {
                        license = string.Empty;
                    }
                    var orderNumber = _database.Database.OrderNum;
                    var startDate = _database.Database.OrderStartDate;
                    var expiryDate = _database.Database.OrderExpiryDate;
                    var lastUpdateCheck = _database.Database.LastUpdateCheck;
                    var lastUpdate = _database.Database.LastUpdate;
                    var maxUsers = _database.Database.MaxUsers;

                    var profile = new EmbeddedDatabaseProfile(eService, ePriceRegion,_database) {License = license, OrderNumber = orderNumber, StartDate = startDate, ExpiryDate = expiryDate, LastUpdate = lastUpdate, LastUpdateCheck = lastUpdateCheck, MaxUsers = maxUsers};

                    return profile;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Loads database settings and brings the System Online/Offline.
        /// </summary>
        public void LoadDatabase()
        {
            // Each call replaces the current DataCore with a new one built from DriveLetter,
            // eService and ePriceRegion.
            Database = new DataCore(DriveLetter, eService, ePriceRegion);
            // Handlers are attached before OnDatabaseLoaded is raised, so a subscriber reacting to
            // the load event already receives the later pool, login and logout notifications.
            Database.Database.OnConnectionPoolChanged += OnConnectionPoolCountChanged;
            Database.OnLogin += OnLogin;
            Database.OnLogout += OnLogout;

            RaiseOnDatabaseLoaded(EventArgs.Empty);
        }

        /// <summary>
        /// Closes all database connections.
        /// </summary>
        public void CloseDatabase()
        {
            if (Database == null)
            {
                return;
            }

            Database.CloseConnections();
        }

        private void OnLogout(object sender, DataCore.LoginEventArgs e)
        {
            // The DataCore event arguments are ignored, and the list is rebuilt from the whole
            // current Users collection with each entry formatted as "UserName @ MachineName", e.g.
            // user u1 on machine m1 gives "u1 @ m1". OnLogin does the same, so both events report
            // every listed user at that moment, not only the one that caused the event.
            var args = new OnDatabaseLogoutEventArgs();
            args.Users = new List<string>();
            foreach (var user  in Database.Database.Users)
            {
                args.Users.Add(string.Format("{0} @ {1}", user.UserName, user.MachineName));
            }
            RaiseOnDatabaseLogout(args);
        }

        private void OnLogin(object sender, DataCore.LoginEventArgs e)
        {
            var args = new OnDatabaseLoginEventArgs();
            args.Users = new List<string>();
            foreach (var user in Database.Database.Users)
            {
                args.Users.Add(string.Format("{0} @ {1}", user.UserName, user.MachineName));
            }
            RaiseOnDatabaseLogin(args);
        }

        private void OnConnectionPoolCountChanged(ConnectionPoolChangedEventArgs e)
        {
            // Passes only OpenedConnectionsCount on, renamed to ConnectionsCount.
            RaiseOnDatabaseConnectionPoolChanged(new OnDatabaseConnectionPoolChangedEventArgs(){ConnectionsCount = e.OpenedConnectionsCount});
        }

        /// <summary>
        /// Explicit implementation, so it is reached only through an
        /// IEquatable&lt;ModelServiceSubscriptionData&gt; reference or generic equality comparers.
        /// License, RootPath and the database are ignored, so two subscriptions with the same
        /// service and region compare equal.
        /// </summary>
        bool IEquatable<ModelServiceSubscriptionData>.Equals(ModelServiceSubscriptionData other)
        {
            if (eService != other.eService)
            {
                return false;
            }

            if (ePriceRegion != other.ePriceRegion)
            {
                return false;
            }

            return true;
        }
    }
}
