/*
 * Defines the WCF service contract that a document host exposes to its callers, covering section,
 * page, subject and index browsing, raw page packages, user login tracking, mailings, drives,
 * subscriptions and update or install requests. Most operations take an int order number as their
 * first argument, which selects the order the call works on. The exceptions are PingHost,
 * LoadDataCores, LoadSubscriptions, Subscriptions, Drives and RequestCheckRemoteConnections, which
 * take no order number. RequestInstallOrder puts the order number second, after a root path.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Discovery;
using obdaLor.Model.Common.Enums;
using obdaLor.Model.Common;
using obdaLor.Model.RemoteFileManager;
using obdaLor.Model.DataContract;

namespace obdaLor.Model.HostService
    {
    /// <summary>
    /// The namespace and each method name form the SOAP action, so renaming either breaks clients
    /// built against this contract.
    /// </summary>
    [ServiceContract(Namespace = "http://welderia.DocumentService.HostService")]
    public interface IDocumentServicesContract
        {
        /// <summary>
        /// Every operation here is request-reply: callers block until the host answers, and service
        /// faults come back to them as exceptions.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        bool PingHost();
        /// <summary>
        /// Unlike PingHost, this ping carries the machine, user, order and uid, so the host learns
        /// who is asking as well as whether it is reachable.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        bool PingUser(string machineName, string userName, int orderNum, string uid);
        [OperationContract(IsOneWay = false)]
        List<string> Sections(int orderNum);
        [OperationContract(IsOneWay = false)]
        int UserCount(int orderNum);
        [OperationContract(IsOneWay = false)]
        int MaxUsers(int orderNum);
        /// <summary>
        /// Section data is offered in several shapes: a plain list from Sections, a
        /// string-to-string map here, and per-section page maps or lists from the next operations.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        Dictionary<string, string> SectionIDs(int orderNum);
        [OperationContract(IsOneWay = false)]
        Dictionary<string, string> SectionPages(int orderNum, string section);
        [OperationContract(IsOneWay = false)]
        List<string> SectionPageList(int orderNum, string section);
        [OperationContract(IsOneWay = false)]
        string PageSection(int orderNum, string page);
        [OperationContract(IsOneWay = false)]
        List<string> SectionSubjectList(int orderNum, string section);
        [OperationContract(IsOneWay = false)]
        List<string> SectionSubjectPageList(int orderNum, string section, string title);
        /// <summary>
        /// A whole package travels as one byte array, so the binding's message size and array
        /// quotas must allow the largest package returned.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        Byte[] PackageRawBytes(int orderNum, string page);
        /// <summary>
        /// This has the same shape as PackageRawBytes plus a mailing number, so the same
        /// message-size limits apply to it.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        Byte[] ArchivePackageRawBytes(int orderNum, string page, string mailingNumber);
        [OperationContract(IsOneWay = false)]
        List<string> Index(int orderNum);
        [OperationContract(IsOneWay = false)]
        List<string> IndexSubjectList(int orderNum, string indexLetter);
        /// <summary>
        /// The reply is a string, while the logout and logged-in checks take a uid string together
        /// with the same user and machine names.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        string LoginUser(int orderNum, string userName, string machineName);
        [OperationContract(IsOneWay = false)]
        bool LogoutUser(int orderNum, string uid, string userName, string machineName);
        [OperationContract(IsOneWay = false)]
        bool IsUserLoggedIn(int orderNum, string uid, string userName, string machineName);
        /// <summary>
        /// This is a yes-or-no form of comparing UserCount against MaxUsers for the same order,
        /// answered in one round trip.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        bool IsAtMaxUsers(int orderNum);
        [OperationContract(IsOneWay = false)]
        List<string> SubjectPageList(int orderNum, string subject);
        [OperationContract(IsOneWay = false)]
        List<string> SubjectSectionList(int orderNum, string subject);

        /// <summary>
        /// The result type crosses the wire, so DataCoreSources must be serializable by the data
        /// contract serializer.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        DataCoreSources LoadDataCores();
        /// <summary>
        /// This returns nothing and takes no order number, so nothing in the call selects a single
        /// order. Subscriptions is the operation that returns a list.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        void LoadSubscriptions();
        [OperationContract(IsOneWay=false)]
        List<SubscriptionContract> Subscriptions();

        /// <summary>
        /// ExObservableCollection is returned as a reply body, so KeywordSearchResult must be
        /// serializable for the reply to reach the caller.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        ExObservableCollection<KeywordSearchResult> Find(int orderNum, string keyword);

        [OperationContract(IsOneWay = false)]
        List<Mailing> MailingList(int orderNum);
        [OperationContract(IsOneWay = false)]
        List<MailingItem> MailingItems(int orderNum, string mailingNumber);
        [OperationContract(IsOneWay = false)]
        List<MailingItem> PageMailingItems(int orderNum, string pageNumber);
        [OperationContract(IsOneWay = false)]
        DateTime LastUpdate(int orderNum);
        [OperationContract(IsOneWay = false)]
        int PageCount(int orderNum);
        /// <summary>
        /// LastUpdate and LastUpdateCheck return separate DateTime values for the same order
        /// number.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        DateTime LastUpdateCheck(int orderNum);
        [OperationContract(IsOneWay = false)]
        List<string> UserList(int orderNum);
        [OperationContract(IsOneWay = false)]
        List<DriveInfoContract> Drives();
        [OperationContract(IsOneWay = false)]
        DriveInfoContract DriveProfile(int orderNum);

        /// <summary>
        /// Returns void but is not one-way: the caller still waits for the empty reply, so a fault
        /// raised in the host reaches it.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        void RequestCheckUpdate(int orderNum, string fromMachine);
        [OperationContract(IsOneWay = false)]
        void RequestRunUpdate(int orderNum, string fromMachine);
        [OperationContract(IsOneWay = false)]
        void RequestCancelUpdate(int orderNum, string fromMachine);
        /// <summary>
        /// The license and machine ID are passed as plain string parameters, so they are visible to
        /// anything that can read the message unless the binding secures it.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        void RequestInstallOrder(string rootPath, int orderNum, string fromMachine, string machineID, string license);
        /// <summary>
        /// This is the only Request operation without an order number. It names just the calling
        /// machine.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        void RequestCheckRemoteConnections(string fromMachine);
        [OperationContract(IsOneWay = false)]
        void RequestRefreshServiceOrder(int orderNum, string fromMachine);

        [OperationContract(IsOneWay=false)]
        SubscriptionContract SubscriptionContract(int orderNum);
        [OperationContract(IsOneWay=false)]
        List<ChecklistPage> ChecklistPages(int orderNum);
        /// <summary>
        /// Like the package operations, this returns the whole package as one byte array, here
        /// addressed by both section and page.
        /// </summary>
        [OperationContract(IsOneWay=false)]
        Byte[] ChecklistPendingPagePackage(int orderNum, string section, string page);

        }
    }
