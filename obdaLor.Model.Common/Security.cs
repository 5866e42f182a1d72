using System;
using System.Security.Principal;

namespace obdaLor.Model.Common
{
    public class Security
    {
        public static bool InAdminRole
        {
            // Under UAC a non-elevated process gets a filtered token, so this is false even for
            // members of Administrators until the process is elevated.
            get{return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);}
        }

        public static WindowsIdentity GetWindowsIdentity
        {
            // Each read returns a new WindowsIdentity, and the caller owns its disposal.
            get {return WindowsIdentity.GetCurrent();}
        }

    }

}

namespace NetFwTypeLib
{
    using System;
    using System.Collections;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Provides access to a list of applications that are authorized to accept and send incoming traffic.
    /// </summary>
    [ComImport, TypeIdentifier, Guid("644EFD52-CCF9-486C-97A2-39F352570B30")]
    public interface INetFwAuthorizedApplications : IEnumerable
    {
        /// <summary>
        /// Placeholder methods of the form _VtblGapN_M reserve M vtable slots so the members after
        /// them bind to the right COM slots. Removing or reordering members breaks every call that
        /// follows.
        /// </summary>
        void _VtblGap1_1();

        [DispId(2)]
        void Add([In, MarshalAs(UnmanagedType.Interface)] INetFwAuthorizedApplication app);
        void _VtblGap2_1();
        [DispId(4)]
        [return: MarshalAs(UnmanagedType.Interface)]
        INetFwAuthorizedApplication Item([In, MarshalAs(UnmanagedType.BStr)] string imageFileName);
    }

    /// <summary>
    /// TypeIdentifier with ComImport makes these local declarations type-equivalent to the embedded
    /// firewall interop types. Their GUIDs must therefore stay unchanged.
    /// </summary>
    [ComImport, TypeIdentifier, Guid("B5E64FFA-C2C5-444E-A301-FB5E00018050")]
    public interface INetFwAuthorizedApplication
    {
        [DispId(1)]
        string Name { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(2)]
        string ProcessImageFileName { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(3)]
        NET_FW_IP_VERSION_ IpVersion { [DispId(3)] get; [param: In] set; }
        [DispId(4)]
        NET_FW_SCOPE_ Scope { [DispId(4)] get; [param: In] set; }
        void _VtblGap1_2();
        [DispId(6)]
        bool Enabled { [DispId(6)] get; [param: In] set; }
    }

    /// <summary>
    /// Indicates the action that will occur if the conditions of the filter are met.
    /// </summary>
    [TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_ACTION_")]
    public enum NET_FW_ACTION_
    {
        /// <summary>
        /// These values are passed directly to the native firewall and must keep their numbers, not
        /// their order.
        /// </summary>
        NET_FW_ACTION_ALLOW = 1,
        NET_FW_ACTION_BLOCK = 0,
        NET_FW_ACTION_MAX = 2
    }

    [TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_IP_VERSION_")]
    public enum NET_FW_IP_VERSION_
    {
        NET_FW_IP_VERSION_ANY = 2,
        NET_FW_IP_VERSION_MAX = 3,
        NET_FW_IP_VERSION_V4 = 0,
        NET_FW_IP_VERSION_V6 = 1
    }

    [TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_SCOPE_")]
    public enum NET_FW_SCOPE_
    {
        /// <summary>
        /// The values are implicit, starting at 0, so inserting or reordering members changes what
        /// is sent to the firewall.
        /// </summary>
        NET_FW_SCOPE_ALL,
        NET_FW_SCOPE_LOCAL_SUBNET,
        NET_FW_SCOPE_CUSTOM,
        NET_FW_SCOPE_MAX
    }

    /// <summary>
    /// Provides access to the properties of a port that is open in the Windows Firewall.
    /// </summary>
    [ComImport, TypeIdentifier, Guid("E0483BA0-47FF-4D9C-A6D6-7741D0B195F7")]
    public interface INetFwOpenPort
    {
        /// <summary>
        /// Property to get/set the name of an open port in the Windows Firewall.
        /// </summary>
        [DispId(1)]
        string Name { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        /// <summary>
        /// Property to get/set the IP version of an open port in the Windows Firewall.
        /// </summary>
        [DispId(2)]
        NET_FW_IP_VERSION_ IpVersion { [DispId(2)] get; [param: In] set; }

        /// <summary>
        /// Property to get/set the protocol of an open port in the Windows Firewall.
        /// </summary>
        [DispId(3)]
        NET_FW_IP_PROTOCOL_ Protocol { [DispId(3)] get; [param: In] set; }


        /// <summary>
        /// Property to get/set the number of port to be opened.
        /// </summary>
        [DispId(4)]
        int Port { [DispId(4)] get; [param: In] set; }


        /// <summary>
        /// Property to get/set the scope of an open port in the Windows Firewall.
        /// </summary>
        [DispId(5)]
        NET_FW_SCOPE_ Scope { [DispId(5)] get; [param: In] set; }
    }

    /// <summary>
    /// A particular protocol that a firewall filter applies to.
    /// </summary>
    [TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_IP_PROTOCOL_")]
    public enum NET_FW_IP_PROTOCOL_
    {
        /// <summary>
        /// These are IP protocol numbers: TCP is 6 and UDP is 17. ANY (256) lies outside the byte
        /// range of real protocols.
        /// </summary>
        NET_FW_IP_PROTOCOL_ANY = 0x100,
        NET_FW_IP_PROTOCOL_TCP = 6,
        NET_FW_IP_PROTOCOL_UDP = 0x11
    }



    /// <summary>
    /// Provides access to a list of ports that are enabled in Windows Firewall for a profile type.
    /// </summary>
    [ComImport, TypeIdentifier, Guid("C0E9D7FA-E07E-430A-B19A-090CE82D92E2")]
    public interface INetFwOpenPorts : IEnumerable
    {
        void _VtblGap1_1();

        /// <summary>
        /// Method to Add a port which is enabled in the Windows Firewall
        /// </summary>
        [DispId(2)]
        void Add([In, MarshalAs(UnmanagedType.Interface)] INetFwOpenPort Port);
    }

    [TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_PROFILE_TYPE2_")]
    public enum NET_FW_PROFILE_TYPE2_
    {
        /// <summary>
        /// The values are bit flags, so they can be combined. For example, DOMAIN | PRIVATE is 3,
        /// and ALL sets every bit.
        /// </summary>
        NET_FW_PROFILE2_ALL = 0x7fffffff,
        NET_FW_PROFILE2_DOMAIN = 1,
        NET_FW_PROFILE2_PRIVATE = 2,
        NET_FW_PROFILE2_PUBLIC = 4
    }

    /// <summary>
    /// Specifies whether a firewall filter applies to inbound or outbound connections.
    /// </summary>
    [TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_RULE_DIRECTION_")]
    public enum NET_FW_RULE_DIRECTION_
    {
        NET_FW_RULE_DIR_IN = 1,
        NET_FW_RULE_DIR_MAX = 3,
        NET_FW_RULE_DIR_OUT = 2
    }

    /// <summary>
    /// Provides access to the firewall policy.
    /// </summary>
    [ComImport, TypeIdentifier, Guid("98325047-C671-4174-8D81-DEFCD3F03186")]
    public interface INetFwPolicy2
    {
        /// <summary>
        /// Property to find the combination of profile that are active for the current connections.
        /// </summary>
        int CurrentProfileTypes { [DispId(1)] get; }

        /// <summary>
        /// Property that gets or sets information on whether Windows Firewall is enabled for a particular profile.
        /// The returned value is a boolean representing whether firewall is on or off
        /// </summary>
        [IndexerName("FirewallEnabled")]
        bool this[[In] NET_FW_PROFILE_TYPE2_ profileType] { [DispId(2)] get; [DispId(2)] [param: In] set; }

        /// <summary>
        /// Skips eight slots, so Rules maps to the slot after them rather than the next declared
        /// position.
        /// </summary>
        void _VtblGap1_8();

        /// <summary>
        /// Firewall rules are managed independently from profiles
        /// </summary>
        INetFwRules Rules { [return: MarshalAs(UnmanagedType.Interface)] [DispId(7)] get; }
    }


    /// <summary>
    /// Provides access to the properties of a firewall rule.
    /// </summary>
    [ComImport, TypeIdentifier, Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2")]
    public interface INetFwRule
    {
        /// <summary>
        /// Property to get/set the name of the firewall application filter
        /// </summary>
        [DispId(1)]
        string Name { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        /// <summary>
        /// Property to get/set a description of the firewall application filter
        /// </summary>
        [DispId(2)]
        string Description { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        /// <summary>
        /// Property to get/set the application name to which a firewall filter rule applies.
        /// </summary>
        [DispId(3)]
        string ApplicationName { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        void _VtblGap1_2();

        /// <summary>
        /// Property to get/set the protocol of the firewall filter.
        /// </summary>
        [DispId(5)]
        int Protocol { [DispId(5)] get; [DispId(5)] [param: In] set; }

        /// <summary>
        /// Property to the local ports to be used by the firewall filter. Multiple ports are comma delimited. 
        /// Protocols must also be specified.
        /// </summary>
        [DispId(6)]
        string LocalPorts { [DispId(6)] [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        void _VtblGap2_8();
        /// <summary>
        /// Property to get/set the direction of the applications connection. It is specified if the connection is inbound or outbound with 
        /// this matching criteria.
        /// </summary>
        [DispId(11)]
        NET_FW_RULE_DIRECTION_ Direction { get; [param: In] set; }

        void _VtblGap3_4();
        /// <summary>
        /// Get the firewall filter rule on or off. Property provides a way that a rule can be enabled or disabled without 
        /// deleting the rule from the list of firewall application filter rules.
        /// </summary>
        [DispId(14)]
        bool Enabled { [DispId(14)] get; [DispId(14)] [param: In] set; }

        void _VtblGap4_2();

        /// <summary>
        /// The profiles that activate the firewall rule.
        /// </summary>
        [DispId(0x10)]
        int Profiles { get; [param: In] set; }

        void _VtblGap5_2();

        /// <summary>
        /// Determines what action to take if a packet matches the criteria specified in the firewall rule
        /// </summary>
        [DispId(0x12)]
        NET_FW_ACTION_ Action { [DispId(0x12)] get; [DispId(0x12)] [param: In] set; }
    }

    [ComImport, TypeIdentifier, Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009")]
    public interface INetFwRules : IEnumerable
    {
        void _VtblGap1_1();

        /// <summary>
        /// Method to Add a new firewall application filter rule to the collection
        /// </summary>
        [DispId(2)]
        void Add([In, MarshalAs(UnmanagedType.Interface)] INetFwRule rule);

        /// <summary>
        /// Method to remove an existing firewall app Filter rule from the collection.
        /// </summary>
        [DispId(3)]
        void Remove([In, MarshalAs(UnmanagedType.BStr)] string Name);
    }

    /// <summary>
    /// Provides access to the Windows Firewall settings.
    /// </summary>
    [ComImport, TypeIdentifier, Guid("F7898AF5-CAC4-4632-A2EC-DA06E5111AF2")]
    public interface INetFwMgr
    {
        /// <summary>
        /// Property containing an interface to the local firewall policy
        /// </summary>
        INetFwPolicy LocalPolicy { [return: MarshalAs(UnmanagedType.Interface)] [DispId(1)] get; }
    }

    /// <summary>
    /// Provides access to a firewall policy.
    /// </summary>
    [ComImport, TypeIdentifier, Guid("D46D2478-9AC9-4008-9DC7-5563CE5536CC")]
    public interface INetFwPolicy
    {
        /// <summary>
        /// Property to get the profile type that is active for the current connections.
        /// </summary>
        INetFwProfile CurrentProfile { [DispId(1)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    /// <summary>
    /// Provides access to Windows Firewall settings that apply to a particular profile type.
    /// </summary>
    [ComImport, TypeIdentifier, Guid("174A0DDA-E9F9-449D-993B-21AB667CA456")]
    public interface INetFwProfile
    {
        void _VtblGap1_1();

        /// <summary>
        /// Property that gets or sets information on whether Windows Firewall is enabled for a particular profile.
        /// The returned value is a boolean representing whether firewall is on or off.
        /// </summary>
        bool FirewallEnabled { [DispId(2)] get; [DispId(2)] [param: In] set; }
        void _VtblGap2_8();

        /// <summary>
        /// Property of the Globally open ports list. The property returns a list of open port entries for the profile type.
        /// </summary>
        INetFwOpenPorts GloballyOpenPorts { [DispId(8)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        void _VtblGap3_1();

        /// <summary>
        /// Property of the Authorized Applications list.
        /// The returned list instance contains the AuthorizedApplication entities that are authorized within a profile.
        /// </summary>
        INetFwAuthorizedApplications AuthorizedApplications { [DispId(10)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }
}
