namespace TeltaTia
{
    using System;
    using System.Data;
    using System.Collections.Generic;

    /// <summary>
    ///   This interface represents the methods to be queried and operated in the server.
    /// </summary>
    /// <remarks>
    ///   We define an interface instead of using the class object to decouple client/server library.
    /// </remarks>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public interface IEXRemoteService
    {
        /// <summary>
        /// Determines whether loging user has Admin privileges on the server
        /// </summary>
        /// <returns>Authorization state</returns>
        bool IsUserEXServerAdmin();

        /// <summary>
        ///  retrive a machine full name e.g. host.domain.local
        /// </summary>
        /// <returns>single string with exchange machine name</returns>
        string GetEXServerFullName();

        /// <summary>
        /// retrive a machine name e.g. host
        /// </summary>
        /// <returns>single string with BasExchangeMachine name</returns>
        string GetEXServerMachineName();

        /// <summary>
        ///  get the exchange version.
        /// </summary>
        /// <returns>single string with exchange version</returns>
        string GetVersion();

        /// <summary>
        /// get the server id in the management system
        /// </summary>
        /// <returns>server id</returns>
        int GetServerID();
        /// <summary>
        /// get the subdirectories supplies the given directory on either a remote machine or the local machine
        /// </summary>
        /// <param name="path">path for which the subdirectories needed</param>
        /// <returns>all subdirectories under the path</returns>
        string[] GetSubDirectories(string path);

        /// <summary>
        /// get all the files in the given directory on either a remote machine or the local machine (non recursive)
        /// </summary>
        /// <param name="path">path of the directory</param>
        /// <param name="filter">file name filter</param>
        /// <returns>all the files found in the given directory</returns>
        DataTable GetDirectoryFiles(string path, string filter);

        /// <summary>
        /// get the files in the given directory whose content contains the searched text
        /// </summary>
        /// <param name="path">path of the directory</param>
        /// <param name="filter">file name filter</param>
        /// <param name="searchedText">Text to search in the files content.</param>
        /// <param name="caseSensitiveSearch">Specifies if the search it's case sensitive.</param>
        /// <param name="errors">Output errors Dictionary with pair <string (file path) , Exception (file error)>.</param>
        /// <returns>the matching files found in the given directory</returns>
        DataTable GetFilteredDirectoryFiles(string path, string filter, string searchedText, bool caseSensitiveSearch, out Dictionary<string, Exception> errors);

        /// <summary>
        ///  Get Files Content.
        /// </summary>
        /// <param name="paths">Paths List.</param>
        /// <param name="searchedText">Text to search in the files content.</param>
        /// <param name="caseSensitiveSearch">Specifies if the search it's case sensitive.</param>
        /// <param name="errors">Output errors Dictionary with pair <string (file path) , Exception (file error)>.</param>
        /// <returns>Dictionary mapping each file path to its content</returns>
        Dictionary<string, byte[]> GetFilesContent(List<string> paths, string searchedText, bool caseSensitiveSearch, out Dictionary<string, Exception> errors);

        /// <summary>
        /// to get the event log entries with specific values
        /// </summary>
        /// <param name="providerName">provider name of the log e.g. MSExchange*, MSExchange**</param>
        /// <param name="domain">domain name, null for local machine</param>
        /// <param name="username">username, null for local machine</param>
        /// <param name="password">password, null for local machine</param>
        /// <returns>matching event logs</returns>
        string[] GetExchangeEventLogs(string providerName, string domain, string username, string password);

        /// <summary>
        /// to get the event log entries with specific values
        /// </summary>
        /// <param name="eventLogName">event log name which can be obtained with GetExchangeEventLogs()</param>
        /// <param name="queryString">query string in SQL format</param>
        /// <param name="domain">domain name, null for local machine</param>
        /// <param name="username">username, null for local machine</param>
        /// <param name="password">password, null for local machine</param>
        /// <param name="errors"> to store the coupled sub-request errors </param>
        /// <returns>a DataTable with fetched data</returns>
        DataTable GetExchangeEventLogEntries(string eventLogName, string queryString, string domain, string username, string password, out Dictionary<string, Exception> errors);

        /// <summary>
        /// To get the results from the new cmdlet get-messagetracking summary.
        /// </summary>
        /// <param name="startTime">Start time for Dates Range as DateTime</param>
        /// <param name="endTime">End time for Dates Range as DateTime</param>
        /// <param name="filters">filters faster than Sender, uriDomain filters (Null if it's not used)</param>
        /// <param name="errors">if something happen this exception contain all the errors for each command (Null if there is no errors)</param>
        /// <returns>DataSet with the data of new cmdlet get-messagetracking summary</returns>
        DataSet GetMessageTrackingSummary(DateTime startTime, DateTime endTime, Dictionary<string, int> filters, out Dictionary<string, List<Exception>> errors);

        ///<summary>
        ///To get an execute the CmdLet in the Powershell specified
        ///</summary>
        ///<param name="CmdLet">CmdLet Name</param>
        ///<param name="Parameters">CmdLet Parameters </param>
        ///<param name="NormalizeColumnName">Set true if to normalize column names</param>
        DataTable ExecuteCmdLet(string CmdLet, Dictionary<string, object> Parameters, bool NormalizeColumnName);
        /// <summary>
        /// To get the names of all the event logs
        /// </summary>
        /// <param name="filterStartsWith"> an option to filter the eventlogs according to the startswith string </param>
        /// <param name="exception"> none null if exceptions thrown </param>
        string[] GetAllEventLogs(string filterStartsWith, out Exception exception);
        /// <summary>
        /// To get the sql connection string
        /// </summary>
        string GetSqlConnectionString();

        /// <summary>
        /// To get the Services status
        /// </summary>
        /// <param name="userName"> the impersonation username</param>
        /// <param name="password"> the impersonation password </param>
        Dictionary<string, int> GetRunningServices(string userName, string password);

        /// <summary>
        /// To get a Config Setting of the Services
        /// </summary>
        /// <param name="userName"> the impersonation username</param>
        /// <param name="password"> the impersonation password </param>
        string GetExchangeServerConfigSettings(string userName, string password);

        /// <summary>
        ///  To execute a WQL query on the exchange server
        /// </summary>
        /// <param name="wqlRequest">the WQL request</param>
        /// <returns>returns an empty list if exception was thrown</returns>
        List<Dictionary<string, object>> GetWMIObjects(string wqlRequest, params string[] parameters);

        /// <summary>
        /// To Execute WQL query with extended properties
        /// </summary>
        /// <param name="wqlRequest"> the raw wql</param>
        /// <param name="userName"> the impersonation username</param>
        /// <param name="password"> the impersonation password </param>
        List<Dictionary<string, List<string>>> GetWMIObjectsWithProperties(string wqlRequest, string userName, string password);

        /// <summary>
        /// To Get the WMI Classes with the respective database table
        /// </summary>
        /// <param name="userName"> the impersonation username</param>
        /// <param name="password"> the impersonation password </param>
        List<string> GetWMIClasses(string userName, string password);

        /// <summary>
        /// To Invoke method with arguments
        /// </summary>
        /// <param name="wqlRequest"> WQL request</param>
        /// <param name="methodName">the Method name</param>
        /// <param name="userName">the impersonation username</param>
        /// <param name="password">the impersonation password</param>
        /// <param name="args">method parameters</param>
        bool InvokeWMIMethod(string wqlRequest, string methodName, string userName, string password, object[] args);

        /// <summary>
        /// To get the Event log Entries
        /// </summary>
        /// <param name="logName">the log name</param>
        /// <param name="eventTypes">integer as flag</param>
        /// <returns>A DataTable that might be null</returns>
        DataTable GetEventLogEntries(string logName, int eventTypes);

        /// <summary>
        /// To get the Event log Entries
        /// </summary>
        /// <param name="logName">the log name</param>
        /// <param name="eventTypes">integer as flag</param>
        /// <param name="startTime">Start time for Range</param>
        /// <param name="endTime">End time for Range</param>
        /// <returns>A DataTable that might be null</returns>
        DataTable GetEventLogEntries(string logName, int eventTypes, DateTime? startTime = null, DateTime? endTime = null);

        /// <summary>
        /// To get the Event log Entries
        /// </summary>
        /// <param name="logName">the log name</param>
        /// <param name="eventTypes">integer as flag</param>
        /// <param name="pageIndex">The result page </param>
        /// <param name="pageSize">The number of rows by page</param>
        /// <param name="totalRows">total number of rows</param>
        /// <returns>A DataTable that might be null</returns>
        DataTable GetEventLogEntries(string logName, int eventTypes, int pageIndex, int pageSize, out int totalRows);

        /// <summary>
        /// To get the Event log Entries
        /// </summary>
        /// <param name="logName">the log name</param>
        /// <param name="eventTypes">integer as flag</param>
        /// <param name="pageIndex">The result page </param>
        /// <param name="pageSize">The number of rows by page</param>
        /// <param name="totalRows">total number of rows</param>
        /// <param name="startTime">Start time for Range</param>
        /// <param name="endTime">End time for Range</param>
        /// <returns>A DataTable that might be null</returns>
        DataTable GetEventLogEntries(string logName, int eventTypes, int pageIndex, int pageSize, out int totalRows, DateTime? startTime = null, DateTime? endTime = null);

        /// <summary>
        /// To Get a PerfMon Counter Values:
        /// The cached values may be used even if the method is invoked in a seperate thread (for anti collide)
        /// </summary>
        /// <param name="perfMonName">the perfomance counter name</param>
        /// <param name="error">any error or null</param>
        float GetPerfMonValue(string perfMonName, out string error);

        /// <summary>
        /// To Get Many PerfMon Counters
        /// </summary>
        /// <param name="perfMonNames">the perfomance monitor names</param>
        /// <param name="errors">specifes the errors for every perfmon counter</param>
        /// <returns>the perfmon counter values</returns>
        Dictionary<string, float> GetPerfMonValues(List<string> perfMonNames, out Dictionary<string, string> errors);

        /// <summary>
        /// To Get a Limited Number of PerfMon Counters values in an array
        /// </summary>
        /// <param name="perfMonNames">the names array</param>
        /// <param name="errors">the errors array</param>
        /// <returns>the values array</returns>
        float[] GetPerfMonValues(string[] perfMonNames, out string[] errors);

        /// <summary>
        /// To Get all instes for a PerMon Category
        /// </summary>
        /// <returns>the instanse names</returns>
        string[] GetPerfMonCategoryInstances(string perfMonCategory);

        /// <summary>
        /// To reregister the ExchangeServur PerfMonCounter
        /// </summary>
        void ReRegisterExchangePerfMon(out string message, out System.Diagnostics.EventLogEntryType type);

        /// <summary>
        /// To Get Data I/O Values
        /// </summary>
        /// <param name="totalCacheReadsInMBs">the cache memory read as bytes</param>
        /// <param name="totalDataIOReadInMBs">the total data read in bytes</param>
        /// <param name="totalDataIOWriteInMBs">the total data written in bytes</param>
        /// <param name="instanceDataIOUsageInMBs">the data I/O usage values for every instance</param>
        void GetDataIOValues(out float totalCacheReadsInMBs, out float totalDataIOReadInMBs, out float totalDataIOWriteInMBs, out Dictionary<string, float[]> instanceDataIOUsageInMBs);

        /// <summary>
        /// To get total CPU Usage and cpu usage for every instance
        /// </summary>
        /// <param name="perfMonName">the base PerfMon Name</param>
        /// <param name="totalCpuUsage">the total CPU Usage. This is represented by MsExchange PerfMon</param>
        /// <param name="instanceCpuUsage">the CPU usage for every instance</param>
        /// <param name="privateMemorySize">the private memory size for every instance</param>
        /// <param name="workingSetSize">the working set size for every instance</param>
        /// <param name="error">any erore occured</param>
        /// <param name="cacheIntervalInSec">The cache timeout in seconds</param>
        void GetCPUValues(string perfMonName, out float totalCpuUsage, out Dictionary<string, float> instanceCpuUsage, out Dictionary<string, long> privateMemorySize, out Dictionary<string, long> workingSetSize, out string error, int cacheIntervalInSec);

        /// <summary>
        /// To Get CPU Usage
        /// </summary>
        /// <param name="perfMonName"> the base perf Mon name</param>
        /// <param name="totalCpuUsage">the total CPU Usage. This is represented by MsExchange PerfMon</param>
        /// <param name="instanceCpuUsage">the CPU usage for every instance</param>
        /// <param name="error">an error that occured</param>
        /// <param name="cacheIntervalInSec"> cache timeout</param>
        void GetCPUValues(string perfMonName, out float totalCpuUsage, out Dictionary<string, float> instanceCpuUsage, out string error, int cacheIntervalInSec);

        /// <summary>
        /// to get the service status
        /// </summary>
        /// <returns>@ServiceStatusEnum</returns>
        int GetServiceStatus();

        /// <summary>
        /// to chech whether the service is licensed
        /// </summary>
        /// <returns>is Licensed</returns>
        bool IsLicensed();

        /// <summary>
        /// to update a license with a specific server id
        /// </summary>
        /// <param name="serverID">server id</param>
        /// <param name="licenseFile">licens file name</param>
        /// <param name="license">license content - server will remove the file</param>
        void UpdateLicense(int serverID, string licenseFile, string license);


        /// <summary>
        /// Get a service App Setting according to the given key
        /// </summary>
        /// <param name="configName">For client side knowledge: "DatabaseName", "DatabaseAccount", "DatabasePassword", "License"</param>
        /// <returns>Specific AppSetting value</returns>
       string GetServiceAppSetting(string configName);

       /// <summary>
       /// Get All the current Service App Settings
       /// </summary>
       /// <returns>Dictionary of App Settings</returns>
       Dictionary<string, string> GetServiceAppSettings();

       /// <summary>
       /// Set the Service App Settings
       /// </summary>
       /// <param name="appSettingsDictionary">New App Settings</param>
       /// <returns>Setting result</returns>
       bool SetServiceAppSettings(Dictionary<string, string> appSettingsDictionary);

       /// <summary>
       /// Get the server database version
       /// </summary>
       /// <returns>Database version</returns>
       string GetDatabaseVersion();

       /// <summary>
       /// Update the server database schema
       /// </summary>
       /// <returns>Update result</returns>
       bool UpdateDatabaseSchema(string xml, out string error);

        /// <summary>
        /// To check whether the current user is member of the windows administrators group
        /// </summary>
        bool IsUserWinServerAdmin();

        /// <summary>
        /// To check whether the current service is running from a Windows Service
        /// </summary>
        bool IsRunningAsService();

        /// <summary>
        /// restart the service
        /// </summary>
        void RestartService();
    }

    /// <summary>
    /// The enumerator for the server status
    /// </summary>   
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum ServiceStatusEnum
    {
        /// <summary>
        /// UnknownState and NoData are negative so they can never collide with a status reported by
        /// the server; GetServiceStatus returns these values as a plain int, so the numbers are the
        /// wire contract and must not be renumbered.
        /// </summary>
        UnknownState = -2,
        NoData = -1,
        /// <summary>
        /// Zero is NoConnection, so an int left at its default reads as "no connection" rather than
        /// as a working service.
        /// </summary>
        NoConnection = 0,
        /// <summary>
        /// Working is the only steady healthy value; every other non-negative value describes a
        /// transition or a failure.
        /// </summary>
        Working = 1,
        /// <summary>
        /// Values 2 to 7 form the initialization sequence in the order the steps are listed; code
        /// comparing against this range depends on the order being kept.
        /// </summary>
        Initializing = 2,
        InitializingRegisteringPerfMonitorCounters = 3,
        /// <summary>
        /// A service still waiting for a license reports 4; once initialization has finished, an
        /// invalid license is reported as 8 instead of 5.
        /// </summary>
        InitializingWaitingForLicense = 4,
        InitializingInvalidLicense = 5,
        InitializingStartingTheService = 6,
        InitializingCompleted = 7,
        /// <summary>
        /// InvalidLicense lies outside the 2 to 7 initialization range, so a range check for "still
        /// initializing" does not include it.
        /// </summary>
        InvalidLicense = 8,
        /// <summary>
        /// Restarting is the highest value; any new status must take a number above 9 so existing
        /// callers keep their meanings.
        /// </summary>
        Restarting = 9
    }

}
