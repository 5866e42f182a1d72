/*
 * Event data for price update progress: the page being processed with its section, title, dates
 * and comment, a Counter and Count, a message, any error, and whether the update has completed.
 */
namespace obdaLor.Model.HostService
{
    using System;

    public class PriceUpdateProgressEventArgs : EventArgs
    {
        public string MachineName { get; set; }
        public string OrderNumber { get; set; }
        public string PageNumber { get; set; }
        public string PageSection { get; set; }
        public string PageTitle { get; set; }
        public string PageDate { get; set; }
        public string PageReplacementDate { get; set; }
        public string EffectiveDate { get; set; }
        public string PageComment { get; set; }
        public int Counter { get; set; }
        public int Count { get; set; }
        public string Message { get; set; }
        public Exception Error { get; set; }
        public bool Completed { get; set; }
        public PriceUpdateProgressEventArgs()
        {

        }
    }
    
}
