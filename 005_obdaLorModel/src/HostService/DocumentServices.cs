namespace obdaLor.Model.HostService {
    using System;
    using obdaLor.Model.Common.Enums;
    using obdaLor.Model.welderiaWCFService;

    /// <summary>
    /// The document service hosted for IDocumentServicesContract. Its static events tell the
    /// Windows service what the data cores and price updates did.
    /// </summary>
    public class DocumentServices {
        #region Host Service Events

        public static event MachineIDRegisteredEventHandler OnMachineIDRegistered;
        public static event DataCoreInstalledEventHandler OnDataCoreInstalled;
        public static event DataCoreLoadedEventHandler OnDataCoreLoaded;
        public static event DataCoreRefreshedEventHandler OnDataCoreRefreshed;
        public static event CheckedPriceUpdateAvailableEventHandler OnCheckedPriceUpdateAvailable;
        public static event PriceUpdateProgressEventHandler OnPriceUpdateProgress;
        public static event PriceUpdateProgressEventHandler OnPriceUpdateCompleted;
        public static event PriceUpdateProgressEventHandler OnPriceUpdateAborted;
        public static event RemoteConnectionsTestCompletedEventHandler OnRemoteConnectionsTestCompleted;

        #endregion

        #region Events Initiating Methods

        public static void RaiseOnMachineIDRegistered(MachineIDRegisteredEventArgs args) {
            MachineIDRegisteredEventHandler tmp = OnMachineIDRegistered;
            if (tmp != null) {
                tmp(args);
            }
        }

        public static void RaiseOnDataCoreInstalled(DataCoreInstalledEventArgs args) {
            DataCoreInstalledEventHandler tmp = OnDataCoreInstalled;
            if (tmp != null) {
                tmp(args);
            }
        }

        public static void RaiseOnDataCoreLoaded(DataCoreLoadedEventArgs args) {
            DataCoreLoadedEventHandler tmp = OnDataCoreLoaded;
            if (tmp != null) {
                tmp(args);
            }
        }

        public static void RaiseOnDataCoreRefreshed(DataCoreRefreshedEventArgs args) {
            DataCoreRefreshedEventHandler tmp = OnDataCoreRefreshed;
            if (tmp != null) {
                tmp(args);
            }
        }

        public static void RaiseOnCheckedPriceUpdateAvailable(CheckedPriceUpdateAvailableEventArgs args) {
            CheckedPriceUpdateAvailableEventHandler tmp = OnCheckedPriceUpdateAvailable;
            if (tmp != null) {
                tmp(args);
            }
        }

        public static void RaiseOnPriceUpdateProgress(PriceUpdateProgressEventArgs args) {
            PriceUpdateProgressEventHandler tmp = OnPriceUpdateProgress;
            if (tmp != null) {
                tmp(args);
            }
        }

        public static void RaiseOnPriceUpdateCompleted(PriceUpdateProgressEventArgs args) {
            PriceUpdateProgressEventHandler tmp = OnPriceUpdateCompleted;
            if (tmp != null) {
                tmp(args);
            }
        }

        public static void RaiseOnPriceUpdateAborted(PriceUpdateProgressEventArgs args) {
            PriceUpdateProgressEventHandler tmp = OnPriceUpdateAborted;
            if (tmp != null) {
                tmp(args);
            }
        }

        public static void RaiseOnRemoteConnectionsTestCompleted(RemoteConnectionsTestCompletedEventArgs args) {
            RemoteConnectionsTestCompletedEventHandler tmp = OnRemoteConnectionsTestCompleted;
            if (tmp != null) {
                tmp(args);
            }
        }

        #endregion

        #region Event Arguments

        public class MachineIDRegisteredEventArgs : EventArgs {
            public string Machine { get; set; }
            public ServiceOrder ServiceOrder { get; set; }
            public bool Result { get; set; }
            public Exception Error { get; set; }
        }

        public class DataCoreInstalledEventArgs : EventArgs {
            public string Machine { get; set; }
            public string RootPath { get; set; }
            public ServiceOrder ServiceOrder { get; set; }
            public bool Result { get; set; }
            public Exception Error { get; set; }
        }

        public class DataCoreLoadedEventArgs : EventArgs {
            public string MachineName { get; set; }
            public string MachineID { get; set; }
            public string DriveLetter { get; set; }
            public string RootPath { get; set; }
            public int OrderNum { get; set; }
            public Service eService { get; set; }
            public PriceRegion ePriceRegion { get; set; }
            public Language eLanguage { get; set; }
        }

        public class DataCoreRefreshedEventArgs : EventArgs {
            public string MachineName { get; set; }
            public string MachineID { get; set; }
            public string DriveLetter { get; set; }
            public int OrderNum { get; set; }
            public Service eService { get; set; }
            public PriceRegion ePriceRegion { get; set; }
        }

        public class RemoteConnectionsTestCompletedEventArgs : EventArgs {
            public string Test { get; set; }
            public string MachineName { get; set; }
            public bool Passed { get; set; }
            public string Message { get; set; }
            public Exception Error { get; set; }
        }

        #endregion

        #region EventHandler delegates

        public delegate void MachineIDRegisteredEventHandler(MachineIDRegisteredEventArgs e);
        public delegate void DataCoreInstalledEventHandler(DataCoreInstalledEventArgs e);
        public delegate void DataCoreLoadedEventHandler(DataCoreLoadedEventArgs e);
        public delegate void DataCoreRefreshedEventHandler(DataCoreRefreshedEventArgs e);
        public delegate void CheckedPriceUpdateAvailableEventHandler(CheckedPriceUpdateAvailableEventArgs e);
        public delegate void PriceUpdateProgressEventHandler(PriceUpdateProgressEventArgs e);
        public delegate void RemoteConnectionsTestCompletedEventHandler(RemoteConnectionsTestCompletedEventArgs e);

        #endregion
    }
}
