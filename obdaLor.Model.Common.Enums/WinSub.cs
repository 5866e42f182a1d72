/*
 * Groups enumerations as types nested in WinSub, so callers name them as WinSub.Status,
 * WinSub.Product and so on. WinSub.PriceRegion is a different type from the namespace-level
 * PriceRegion, and its numbers differ: Ab is 7 here and 6 there, so values cannot be cast across.
 * Zero is named None or NotApplicable here instead of Empty.
 */
namespace obdaLor.Model.Common.Enums
{
    public class WinSub
    {
        public enum DelvMode
        {
            None = 0,
            Regular = 1,
            Email = 2,
            International = 3,
            ExpressPost = 4,
            UPS = 5,
            UPSMixedContent = 6,
            COD = 7,
            FedExpress = 8,
            Puralator = 9,
            FtpServer = 10,
            ExpressPostMixedContent = 11,
            Expedited = 12,
            Pickup = 13,
            StreetSweeperExport = 14,
            NoMail = 15
        }

        public enum Notice
        {
            NotApplicable = 0,

            Invoice = 1,

            Renewal = 2,

            Reminder = 3,

            Cancellation = 4,

            PaymentReceipt = 5,

            Refund = 6,

            Printed = 7,

            NotPrinted = 8,

            InvoiceCopy = 9
        };

        /// <summary>
        /// Starts at 1 with no zero member, so default(NoticeCycle) is 0, a value no name matches,
        /// and Enum.IsDefined returns false for it.
        /// </summary>
        public enum NoticeCycle
        {
            InActive = 1,
            Active = 2
        }
        /// <summary>
        /// As with NoticeCycle, no member is 0, so an Origin left unset has no name.
        /// </summary>
        public enum Origin
        {
            New = 1,
            Renewal = 2
        }

        public enum PriceRegion
        {
            None = 0,
            Ont = 1,
            Epq = 2,
            Fpq = 3,
            Atl = 4,
            Man = 5,
            Sas = 6,
            Ab = 7,
            Bc = 8,
            NorthWesternOntario = 9
        }
        public enum Product
        {
            None = 0,
            Book = 1,
            WinpriserStandard = 2,
            WinpriserProfessional = 3,
            SetofPages = 4,
            License = 5,
            PhotoCopies = 6,
            WinpriserWholesaler = 7,
            WinpriserDemo = 8,
            WinpriserInstallation = 9,
            ElectronicMedia = 10,
            FullDatabaseUpdate = 11,
            FullWholesalerUpdate = 12,
            MarkupSheets = 13,
            welderia = 14,
            welderiaMultiUser = 15
        }

        /// <summary>
        /// Values are declared out of numeric order: Gold is 3 and Blue is 2, so Enum.GetValues,
        /// which sorts by value, lists Blue before Gold.
        /// </summary>
        public enum Publication
        {
            None = 0,
            Red = 1,
            Gold = 3,
            Blue = 2,
            Silver = 4,
            Yellow = 5,
            Green = 6
        }

        public enum Status
        {
            Empty = 0,
            Active = 1,
            Expired = 2,
            CancelledNonPayment = 3,
            CancelledOnRequest = 4,
            Stopped = 5,
            Converted = 6,
            RenewalSeries = 7,
            RenewedEarly = 8,
            CancelledEnforcement = 9,
            CancelledMailUndeliverable = 10,
            CancelledNSF = 11,
            CancelledBankrupt = 12,
            welderiaSuspended = 13
        }

        public enum TableID
        {
            None = 0,
            Addresses = 1,
            Orders = 2,
            Payments = 3,
            Notice = 4,
            NoticeLineItem = 5
        }

    }

}
