namespace TeltaTia.ClusterManager
{
    /// <summary>
    /// This enumerator describes the state of a network
    /// </summary>
    public enum StateNetwork : int
    {
        /// <summary>
        /// Only the unknown state is negative; Down is 1.
        /// </summary>
        Unknown = -1,
        /// <summary>
        /// Unavailable is 0, so a default StateNetwork is Unavailable.
        /// </summary>
        Unavailable = 0,
        Down = 1,
        Partitioned = 2,
        Up = 3,
    }

    /// <summary>
    /// This enumerator describes the state of a network interface
    /// </summary>
    public enum StateNetworkInterface : int
    {
        /// <summary>
        /// Only the unknown state is negative; 0 to 3 are the reported interface states, and Up is
        /// 3.
        /// </summary>
        StateUnknown = -1,
        Unavailable = 0,
        Failed = 1,
        Unreachable = 2,
        Up = 3
    }

    
    /// <summary>
    /// This enumerator describes the cluster state of a node
    /// </summary>
    public enum NodeClusterState : int
    {
        /// <summary>
        /// Values are not contiguous: 2 and 4 to 18 have no name, so casting such a number yields
        /// an unnamed enum value.
        /// </summary>
        Unknown = -1,
        NotInstalled = 0,
        NotConfigured = 1,
        InstalledNotConfigured = 3,
        Running = 19,
    }

     
    /// <summary>
    /// This enumerator describes the state of a node 
    /// </summary>
    public enum NodeState : int
    {
        /// <summary>
        /// Up is 0, so a default NodeState reads as Up, not as Unknown.
        /// </summary>
        Unknown = -1,
        Up = 0,
        Down = 1,
        Paused = 2,
        Joining = 3,
    }
    
        

    /// <summary>
    /// This enumerator describes the state of a Resource group
    /// </summary>
    public enum StateGroupResources : int
    {
        /// <summary>
        /// Online is 0, so an unset group state reads as Online; only StateUnknown is negative.
        /// </summary>
        StateUnknown = -1,
        Online = 0x00000000,
        Offline = 0x00000001,
        Failed = 0x00000002,
        PartialOnline = 0x00000003,
        Pending = 0x00000004,
    }

    /// <summary>
    /// use restart
    /// </summary>
    public enum RestartAct : int
    {
        /// <summary>
        /// The restart actions are ordered from no restart to restart with notification.
        /// </summary>
        StateUnknown = -1,
        DontRestart = 0x00000000,
        RestartNoNotify = 0x00000001,
        RestartNotify = 0x00000002,
    }

    /// <summary>
    /// Define the syntax for the name format.
    /// </summary>
    public enum NameFormat : int
    {
        /// <summary>
        /// Values 0 to 14 are contiguous; Other is the last one, 14.
        /// </summary>
        NotRulesmapped = 0,
        Ip = 1,
        Dial = 2,
        Hid = 3,
        Nwa = 4,
        Hwa = 5,
        X25 = 6,
        Isdn = 7,
        Ipx = 8,
        Dcc = 9,
        Icd = 10,
        E164 = 11,
        Sna = 12,
        Oidosi = 13,
        Other = 14,
    }

    /// <summary>
    /// Ignore persistent state
    /// </summary>
    public enum IgnorePersistentState
    {
        /// <summary>
        /// Zero means the resource is brought online, and 1 means it remains offline.
        /// </summary>
        Unknown = -1,
        BroughtOnline = 0x00000000,
        RemainOffline = 0x00000001,
    }

    /// <summary>
    /// This enumerator describes level security in the cluster 
    /// </summary>
    public enum LevelSecurity : int
    {
        /// <summary>
        /// The security levels rise with the value: clear text 0, signing 1, encryption 2.
        /// </summary>
        Unknown = -1,
        ClearText = 0x00000000,
        Sign      = 0x00000001,
        Encrypt   = 0x00000002,
    }

    /// <summary>
    /// This enumerator describes state network
    /// </summary>
    public enum StatusInfoNetwork : int
    {
        /// <summary>
        /// Unlike the other network enums, Unknown here is 2 and Other is 1, so a default value of
        /// 0 has no name.
        /// </summary>
        Other = 1,
        Unknown = 2,
        Enabled = 3,
        Disabled = 4,
        NotApplicable = 5,
    }

    /// <summary>
    /// This enumerator describes roles network
    /// </summary>
    public enum RolesNetwork : int
    {
        /// <summary>
        /// Both is the OR of Cluster and Client (1 | 2 = 3), so the roles can be tested as bit
        /// flags.
        /// </summary>
        None = 0x00000000,
        Cluster = 0x00000001,
        Client = 0x00000002,
        Both = 0x00000003,
    }

    /// <summary>
    /// Shared volumes
    /// </summary>
    public enum SharedVolumes
    {
        Unknown = -1,
        Disabled = 0x00000000,
        Enabled = 0x00000001,
    }

    /// <summary>
    /// power capacity
    /// </summary>
    public enum PowerCapacity : int
    {
        /// <summary>
        /// Unknown is 0, so a default value reads as Unknown.
        /// </summary>
        Unknown = 0x00000000,
        NotSupported = 0x00000001,
        Disabled = 0x00000002,
        Enabled = 0x00000003,
        PowerEnteredAutomatically = 0x00000004,
        PowerStateSettable = 0x00000005,
        PowerCyclingSupported = 0x00000006,
        PowerTimedPowerOnSupported = 0x00000007,
    }

    /// <summary>
    /// Power State
    /// </summary>
    public enum PowerState : int
    {
        /// <summary>
        /// Two unknown values exist, 0 (Unknown) and 4 (PowerUnknown); check for both when testing
        /// for an unknown power state.
        /// </summary>
        Unknown = 0x00000000,
        FullPower = 0x00000001,
        LowPowerMode = 0x00000002,
        Standby = 0x00000003,
        PowerUnknown = 0x00000004,
        PowerCycle = 0x00000005,
        PowerOff = 0x00000006,
        Warning = 0x00000007,
        Hibernate = 0x00000008,
        SoftOff = 0x00000009,
    }

    /// <summary>
    /// dedicated name of the node
    /// </summary>
    public enum NodeDedicated : int
    {
        /// <summary>
        /// NotDedicated is 0 and Unknown is 1, so a default value means not dedicated.
        /// </summary>
        NotDedicated = 0x00000000,
        Unknown = 0x00000001,
        Other = 0x00000002,
        Storage = 0x00000003,
        Router = 0x00000004,
        Switch = 0x00000005,
        Layer3Switch = 0x00000006,
        CentralOfficeSwitch = 0x00000007,
        Hub = 0x00000008,
        AccessServer = 0x00000009,
        Firewall = 0x0000000A,
        Print = 0x0000000B,
        InputOutput = 0x0000000C,
        WebCaching = 0x0000000D,
    }

    /// <summary>
    /// Reset capacity
    /// </summary>
    public enum NodeResetCapability : int
    {
        /// <summary>
        /// Numbering starts at 1, so 0 has no name.
        /// </summary>
        Other = 0x00000001,
        Unknown = 0x00000002,
        Disabled = 0x00000003,
        Enabled = 0x00000004,
        NotImplemented = 0x00000005,
    }


    /// <summary>
    /// SO windows server
    /// </summary>
    public enum WindowsOperationSystem : int
    {
        /// <summary>
        /// Unknown is 0 and the versions rise in release order, so comparing by value orders them
        /// by release.
        /// </summary>
        Unknown = 0x00000000,
        Windows2003 = 0x00000001,
        Windows2003R2 = 0x00000002,
        Windows2008 = 0x00000003,
        Windows2008R2 = 0x00000004,
    }
}
