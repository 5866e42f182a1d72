/*
 * Carries event data reporting a checked price update for a machine and order, with its mailing
 * number and date, a document count and any error raised.
 */
namespace obdaLor.Model.HostService
{
    using System;

    public class CheckedPriceUpdateAvailableEventArgs : EventArgs
    {
        public string MachineName { get; set; }
        public string OrderNumber { get; set; }
        public string MailingNumber { get; set; }
        public string MailingDate { get; set; }
        public int DocumentCount { get; set; }

        public Exception Error { get; set; }
        public CheckedPriceUpdateAvailableEventArgs()
        {
        }
    }
}
