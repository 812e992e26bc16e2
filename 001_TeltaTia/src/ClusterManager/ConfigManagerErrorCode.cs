/*
 * Names the config manager's integer error codes as an int-backed enum, so a raw code casts
 * directly to a member; the codes run without gaps from 0 to 31.
 */
namespace TeltaTia.ClusterManager
{
    using Microsoft.Win32.SafeHandles;

    /// <summary>
    /// To error codes of the config manager.
    /// </summary>
    public enum ConfigManagerErrorCode : int
    {
        /// <summary>
        /// Unknown is -1, below the 0 to 31 range, so it never collides with another member.
        /// </summary>
        Unknown = -1,
        /// <summary>
        /// Zero alone means no error, and each positive value names a separate failure.
        /// </summary>
        WorkingProperly = 0,
        NotConfiguredCorrectly = 1,
        CannotLoadDriver = 2,
        DriveCorrupedOrLowMemory = 3,
        NoWorkingProperltOrRegisterCorruped = 4,
        WindowsNotManagerResource = 5,
        BootConfigurationWithOtherDevice = 6,
        CannotFilter = 7,
        DriveLoaderMissing = 8,
        FirmwareIncorrectlyResource = 9,
        CannotStart = 10,
        Failed = 11,
        NotEnoughFreeResources = 12,
        CannoVerifyNetworkResources = 13,
        WaintingComputerRestarted = 14,
        PossibleReenumerationProblem = 15,
        CannotIdentifyAllResources = 16,
        RequestingUnknownResource = 17,
        DriversMustbeReinstalled = 18,
        FailureVxDLoader = 19,
        RegisterCorrupeted = 20,
        SystemFailuredRemovingNetowrk = 21,
        NetowrkDisabled = 22,
        SystemFailuredDirveIneffective = 23,
        NetworkNotPresent = 24,
        /// <summary>
        /// Codes 25 and 26 share a base name and differ only by suffix, so test both when checking
        /// for this case.
        /// </summary>
        StillSettingUpNetwork1 = 25,
        StillSettingUpNetwork2 = 26,
        NotValidConfiguration = 27,
        DriveNotInstalled = 28,
        NetworkDisabledAndFirmwareNotProvideResoruce = 29,
        IrqResourceUsedAnotherDevive = 30,
        WindowsCannotLoadDeive = 31,
    }
}
