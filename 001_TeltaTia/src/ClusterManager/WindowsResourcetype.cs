namespace TeltaTia.ClusterManager
{
    using System.Collections.Generic;

    /// <summary>
    /// The known Windows cluster resource types
    /// </summary>
    public enum WindowsResourcetype : int
    {
        /// <summary>A custom resource type provided by the user</summary>
        CustomUser = 0,

        /// <summary>Distributed File system</summary>
        DistributedFileSystem = 1,

        /// <summary>A distributed transaction coordinator (dtc) instance</summary>
        Dtc = 2,

        /// <summary>Ports created by the DHCP service</summary>
        DhcpService = 3,

        /// <summary>A file server instance</summary>
        FileServer = 4,

        /// <summary>A file share witness instance</summary>
        FilesShareWitness = 5,

        /// <summary>A Generic Application</summary>
        GenericApplication = 6,

        /// <summary>A Generic Script</summary>
        GenericScript = 7,

        /// <summary>A Generic Service</summary>
        GenericService = 8,

        /// <summary>An ip adress</summary>
        IpAdress = 9,

        /// <summary>An Ipv6 Adress</summary>
        Ipv6Adress = 10,

        /// <summary>An IPv6 tunnel Adress</summary>
        Ipv6TunnelAdress = 11,

        /// <summary>An Isns Resource</summary>
        Isns = 12,

        /// <summary>A Microsoft Message Queue</summary>
        Msmq = 13,

        /// <summary>A microsoft Message Queue Trigger</summary>
        MsmqTriggers = 14,

        /// <summary>A Name resource</summary>
        NetworkName = 15,

        /// <summary>A Network File System Share instance</summary>
        NfsShare = 16,

        /// <summary>A physical disk</summary>
        PhysicalDisk = 17,

        /// <summary>A Print Spooler</summary>
        PrintSpooler = 18,

        /// <summary>A Volume Shadow Copy</summary>
        VolumeShadowCopy = 19,

        /// <summary>A WINS instance</summary>
        WinsService = 20,
    }
}
