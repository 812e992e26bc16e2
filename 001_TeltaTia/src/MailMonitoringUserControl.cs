/*
 * Hosts a Windows Forms page that finds the Exchange server behind the first configured service,
 * reads its version, and installs, uninstalls, enables or disables a transport agent there. Init
 * runs on Load. It probes the server through WMI and chooses between remote PowerShell cmdlets and
 * the WMI Exchange namespace. It then builds a version label and picks a monitor DLL from the
 * install folder. The button handlers copy that DLL and its config into the service folder and
 * drive the agent through transport-agent cmdlets. Every cmdlet goes through the static
 * ExecuteCmdLet overloads, which share one cached connection description and turn the returned
 * objects into DataTables.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Reflection;
using System.Management;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Xml.Serialization;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;

namespace TeltaTia
{
    /// <summary>
    /// State is split in two. The credentials, connection description, store statistics cache and
    /// log target are static, so every instance shares them. The server name, version data and
    /// chosen DLL path belong to the instance and are filled in by Init.
    /// </summary>
    public class MailMonitoringUserControl : UserControlEx
    {
        /// <summary>
        /// Names the remote shell configuration that WSManConnectionInfo opens on the server's
        /// /PowerShell endpoint.
        /// </summary>
        private const string shellUri = "http://schemas.microsoft.com/powershell/Microsoft.Exchange";

        /// <summary>
        /// Shared credentials for remote sessions. Init sets both to null. While UserName is empty,
        /// a connection built afterwards uses HTTP and default authentication.
        /// </summary>
        internal static string UserName = null;
        internal static string Password = null;

        /// <summary>
        /// True routes version and agent queries through remote PowerShell cmdlets. Init sets it
        /// false when the server's WMI root contains the MicrosoftExchangeV2 namespace. On that
        /// path version data comes from WMI and no agent buttons are offered.
        /// </summary>
        private bool UseEMS = true;

        /// <summary>
        /// Holds only the chosen DLL file name until Init joins it with the install folder's
        /// MailMonitors subfolder. btnInstall_Click copies from that full path.
        /// </summary>
        private string MailMonitorFile = "";

        /// <summary>
        /// Starts as the service's machine name and is replaced by the FQDN when WMI reports one.
        /// Every cmdlet call passes it on to build the remote URI.
        /// </summary>
        private string ExchangeServer = "";

        private string EXVersion;
        /// <summary>
        /// Defaults kept for servers whose version cannot be read. Init overwrites both at once
        /// from its local copies.
        /// </summary>
        private double ExchangeServerVersion = 6.5;
        private int ExchangeProductVersion = 2003;

        private List<string> ExchangeServerRoles = new List<string>();
        private string DistinguishedName = "";
        private string ServerName = "";
        private string FQDN = "";

        private static Dictionary<string, PowerShell> powershells = new Dictionary<string, PowerShell>();
        private static object sync = new object();

        /// <summary>
        /// Both getters ignore the server name and return the shared static value, so every server
        /// is given the same credentials.
        /// </summary>
        internal static string GetUserName(string serverName)
        {
            return UserName;
        }
        internal static string GetPassword(string serverName)
        {
            return Password;
        }

        /// <summary>
        /// isBasicAuth and isHttps give the same answer: true exactly when a user name is set.
        /// HTTPS and Basic authentication are therefore always chosen together.
        /// </summary>
        internal static bool isBasicAuth(string ExchangeServer)
        {
            string userName = GetUserName(ExchangeServer);
            return !string.IsNullOrEmpty(userName);
        }

        internal static bool isHttps(string ExchangeServer)
        {
            string userName = GetUserName(ExchangeServer);
            return !string.IsNullOrEmpty(userName);
        }
        
        /// <summary>
        /// Runs a cmdlet without parameters and keeps the raw property names, using the local
        /// (non-remoting) column typing.
        /// </summary>
        internal static DataTable ExecuteCmdLet(string exchangeServer, string CmdLet)
        {
            return GetDataTableFromPSObjects(ExecuteCmdLet(exchangeServer, isHttps(exchangeServer), isBasicAuth(exchangeServer), CmdLet, null), CmdLet, false, false);
        }

        /// <summary>
        /// Same as the overload above but with parameters. A key that is an empty string passes its
        /// value as a positional argument instead of a named one.
        /// </summary>
        internal static DataTable ExecuteCmdLet(string exchangeServer, string CmdLet, Dictionary<string, object> Parameters)
        {
            return GetDataTableFromPSObjects(ExecuteCmdLet(exchangeServer, isHttps(exchangeServer), isBasicAuth(exchangeServer), CmdLet, Parameters), CmdLet, false, false);
        }

        /// <summary>
        /// Only Get-StoreUsageStatistics gets special handling. A remoting request for it is served
        /// from the static cache while the cache is younger than CachingIntervaleInSec, and any
        /// other request for it refreshes the cache. Example with the 5-second default: remoting
        /// calls at 0 s and 3 s share one table, and a call at 6 s fetches again.
        /// </summary>
        internal static DataTable ExecuteCmdLet(string exchangeServer, string CmdLet, Dictionary<string, object> Parameters, bool isRemotingRequest, bool NormalizeColumnName)
        {
            if (CmdLet == "Get-StoreUsageStatistics")
            {
                if (isRemotingRequest)
                {
                    if (dtStoreUsageStatistics == null || DateTime.Now.Subtract(lastTimeStoreUsageStatisticsChecked).TotalSeconds >= CachingIntervaleInSec)
                    {
                        // The previous table's rows are cleared before it is replaced, so a caller
                        // still holding the old cached table will find it empty.
                        if (dtStoreUsageStatistics != null) dtStoreUsageStatistics.Clear();
                        dtStoreUsageStatistics = GetDataTableFromPSObjects(ExecuteCmdLet(exchangeServer, isHttps(exchangeServer), isBasicAuth(exchangeServer), CmdLet, Parameters), CmdLet, isRemotingRequest, NormalizeColumnName);
                        lastTimeStoreUsageStatisticsChecked = DateTime.Now;
                    }

                    return dtStoreUsageStatistics;
                }
            }

            if (CmdLet == "Get-StoreUsageStatistics")
            {
                // A non-remoting request always fetches and overwrites the cache, which also
                // resets the timer for later remoting requests.
                dtStoreUsageStatistics = GetDataTableFromPSObjects(ExecuteCmdLet(exchangeServer, isHttps(exchangeServer), isBasicAuth(exchangeServer), CmdLet, Parameters), CmdLet, isRemotingRequest, NormalizeColumnName);
                lastTimeStoreUsageStatisticsChecked = DateTime.Now;
                return dtStoreUsageStatistics;
            }

            return GetDataTableFromPSObjects(ExecuteCmdLet(exchangeServer, isHttps(exchangeServer), isBasicAuth(exchangeServer), CmdLet, Parameters), CmdLet, isRemotingRequest, NormalizeColumnName);
        }

        /// <summary>
        /// Seconds a cached Get-StoreUsageStatistics table stays valid. Zero or a negative value
        /// makes every remoting call fetch again, because the elapsed-time test is then always
        /// true.
        /// </summary>
        internal static int CachingIntervaleInSec = 5;
        private static DataTable dtStoreUsageStatistics = null;
        /// <summary>
        /// Set when the type loads. The first call still fetches, because the cached table starts
        /// as null, and a null result from the conversion also forces the next call to fetch.
        /// </summary>
        private static DateTime lastTimeStoreUsageStatisticsChecked = DateTime.Now;

        /// <summary>
        /// Built once on the first remote call and reused by every later call. Once it exists, the
        /// server name and flags passed to later calls are not consulted for the connection.
        /// </summary>
        private static WSManConnectionInfo connectionInfo = null;
        private static PowerShell powershell = null;

        /// <summary>
        /// Opens a fresh runspace on the cached connection for each call, runs a single command and
        /// returns the raw objects. Credentials are built only when Basic is requested and both
        /// user name and password are non-empty. The password is copied character by character into
        /// a SecureString, because PSCredential takes that type.
        /// </summary>
        internal static Collection<PSObject> ExecuteCmdLet(string exchangeServer, bool IsHttps, bool isBasicAuth, string CmdLet, Dictionary<string, object> Parameters)
        {
            Runspace runSpace = null;
            
            if (connectionInfo == null)
            {
                PSCredential credentials = null;
                if (isBasicAuth && !string.IsNullOrEmpty(GetUserName(exchangeServer)) && !string.IsNullOrEmpty(GetPassword(exchangeServer)))
                {
                    SecureString securePwd = new SecureString();
                    string pwd = GetPassword(exchangeServer);
                    for (int nC = 0; nC < pwd.Length; nC++) { securePwd.AppendChar(pwd[nC]); }

                    credentials = new PSCredential(GetUserName(exchangeServer), securePwd);
                }

                connectionInfo = new WSManConnectionInfo(new Uri((IsHttps ? "https://" : "http://") + exchangeServer + "/PowerShell"), shellUri, credentials);
                // Basic is chosen only when credentials exist and Basic was requested. Every other
                // case uses the Default mechanism.
                if (!string.IsNullOrEmpty(GetUserName(exchangeServer)) && !string.IsNullOrEmpty(GetPassword(exchangeServer)))
                {
                    connectionInfo.AuthenticationMechanism = isBasicAuth ? AuthenticationMechanism.Basic : AuthenticationMechanism.Default;
                }
                else
                {
                    connectionInfo.AuthenticationMechanism = AuthenticationMechanism.Default;
                }
                connectionInfo.OperationTimeout = 240000; // 4 min.
                connectionInfo.OpenTimeout = 60000; // 1 min.
            }

            runSpace = RunspaceFactory.CreateRunspace(connectionInfo);

            powershell = PowerShell.Create();
            powershell.Runspace = runSpace;
            runSpace.Open();

            PSCommand cmdLet = new PSCommand();

            cmdLet.AddCommand(CmdLet);

            // Entries are applied in the dictionary's enumeration order. An entry is skipped only
            // when its name is empty and its value is null. An empty name with a value becomes a
            // positional argument.
            if (Parameters != null && Parameters.Count > 0)
            {
                foreach (string name in Parameters.Keys)
                {
                    if (!string.IsNullOrEmpty(name) || Parameters[name] != null)
                    {
                        if (string.IsNullOrEmpty(name))
                        {
                            cmdLet.AddArgument(Parameters[name]);
                        }
                        else
                        {
                            cmdLet.AddParameter(name, Parameters[name]);
                        }
                    }
                }
            }


            // Stays null if Invoke throws. The exception then reaches the caller after the cleanup
            // in finally.
            Collection<PSObject> results = null;

            powershell.Commands = cmdLet;
            try
            {
                results = powershell.Invoke();
            }
            finally
            {
                // A new runspace is opened and closed for every cmdlet, also when the cmdlet
                // throws, and the static powershell field is null again once the call returns.
                if (runSpace != null)
                {
                    powershell.Stop();
                    powershell.Dispose();
                    powershell = null;

                    runSpace.Close();
                    runSpace.Dispose();
                }
            }

            return results;
        }

        /// <summary>
        /// Puts a space before each run of capital letters, collapses whitespace and trims the
        /// result. Example: "TotalItemSize" becomes "Total Item Size". A run of capitals stays
        /// together, so "DatabaseGUID" becomes "Database GUID".
        /// </summary>
        internal static string SeparateWordsByCapitalLetters(string text)
        {
            Regex regex = new System.Text.RegularExpressions.Regex("[A-Z]+");

            text = regex.Replace(text, new MatchEvaluator(match =>
            {
                return string.Format(" {0}", match.ToString());
            }));

            text = Regex.Replace(text, @"\s+", " ");

            return text.Trim();
        }

        /// <summary>
        /// Builds a readable error text in a fixed order. For a SqlException, each SQL error's
        /// message, procedure and line number come first. Then the outer message follows on a new
        /// line, then each inner message on its own line from outermost to innermost, and finally
        /// only the outer stack trace. A null exception gives an empty string.
        /// </summary>
        internal static string GetErrorInfo(Exception ex)
        {
            if (ex == null) return string.Empty;

            StringBuilder sbErrorInfo = new StringBuilder();

            if (ex is System.Data.SqlClient.SqlException)
            {
                System.Data.SqlClient.SqlException sqlException = ex as System.Data.SqlClient.SqlException;
                foreach (System.Data.SqlClient.SqlError sqlError in sqlException.Errors)
                {
                    sbErrorInfo.AppendFormat("{0}{1}", sqlError.Message, System.Environment.NewLine);
                    sbErrorInfo.AppendFormat("Procedure: {0}, LineNumber: {1}{2}", sqlError.Procedure, sqlError.LineNumber, System.Environment.NewLine);
                }
            }

            sbErrorInfo.Append(System.Environment.NewLine + ex.Message);

            for (Exception innerEx = ex.InnerException; innerEx != null; innerEx = innerEx.InnerException)
            {
                if (sbErrorInfo.Length > 0) sbErrorInfo.Append(System.Environment.NewLine);
                sbErrorInfo.Append(innerEx.Message);
            }

            return sbErrorInfo.ToString() + (ex.StackTrace != null ? System.Environment.NewLine + ex.StackTrace : "");
        }

        /// <summary>
        /// Creates a table named after the cmdlet whose columns come only from the first result's
        /// properties. Later results are mapped by position, not by name. A null or empty
        /// collection returns null. On success the caller's collection is emptied.
        /// </summary>
        internal static DataTable GetDataTableFromPSObjects(Collection<PSObject> results, string CmdLet, bool isRemotingRequest, bool NormalizeColumnName)
        {
            if (results == null || results.Count == 0)
                return null;

            DataTable dt = null;
            List<int> DoubleNumberColumn = new List<int>(), BaseValueTypeColumn = new List<int>();

            int colIndex = 0;
            dt = new DataTable(CmdLet);
            
            // Remoting schema: names ending in Quota or Size become double columns, with " (MBs)"
            // appended when names are normalized. Other value types keep their runtime type and
            // are recorded in BaseValueTypeColumn. Nulls and reference types become text columns.
            if (isRemotingRequest)
            {
                foreach (PSPropertyInfo columnNameSource in results[0].Properties)
                {
                    string name = NormalizeColumnName ? SeparateWordsByCapitalLetters(columnNameSource.Name) : columnNameSource.Name;
                    // The suffix test runs on the normalized name, and normalizing keeps the last
                    // word, so "ProhibitSendQuota" becomes the double column "Prohibit Send Quota
                    // (MBs)".
                    if (name.EndsWith("Quota") || name.EndsWith("Size"))
                    {
                        dt.Columns.Add(name + (NormalizeColumnName ? " (MBs)" : ""), typeof(double));
                        DoubleNumberColumn.Add(colIndex);
                    }
                    else if (columnNameSource.Value == null)
                    {
                        dt.Columns.Add(name, typeof(string));
                    }
                    else
                    {
                        Type type = columnNameSource.Value.GetType();
                        if (type.IsValueType)
                        {
                            dt.Columns.Add(name, type);
                            BaseValueTypeColumn.Add(colIndex);
                        }
                        else
                        {
                            dt.Columns.Add(name, typeof(string));
                        }
                    }
                    colIndex++;
                }
            }
            else
            {
                // Local schema: each column takes the runtime type of the first result's value, or
                // string when that value is null or a PSObject. Neither index list is filled on
                // this path, so the size parsing and the value-type branch below never apply to
                // local requests.
                foreach (PSPropertyInfo columnNameSource in results[0].Properties)
                {
                    string name = NormalizeColumnName ? SeparateWordsByCapitalLetters(columnNameSource.Name) : columnNameSource.Name;
                    dt.Columns.Add(name, columnNameSource.Value == null || (columnNameSource.Value is PSObject) ? typeof(string) : columnNameSource.Value.GetType());
                }
            }

            // When adding any row throws, the table is rebuilt with the same column names but
            // every column typed as string, and mapping restarts from the first result. Rows added
            // before the failure are dropped with the old table. A failure on that retry is thrown.
            bool doNotMapping = false;
            while (true)
            {
                if (doNotMapping)
                {
                    DataTable newDt = new DataTable(dt.TableName);
                    foreach (DataColumn c in dt.Columns)
                        newDt.Columns.Add(c.ColumnName, typeof(string));

                    dt = newDt;
                }

                if (results != null && results.Count > 0)
                {
                    // For Get-StoreUsageStatistics, a result is dropped when its TimeInServer and
                    // TimeInCPU both print as "0".
                    bool filterByCmdLet = CmdLet == "Get-StoreUsageStatistics";
                    bool restartMapping = false;

                    foreach (PSObject result in results)
                    {
                        if (filterByCmdLet)
                        {
                            if (result.Properties["TimeInServer"].Value.ToString() == "0" && result.Properties["TimeInCPU"].Value.ToString() == "0")
                                continue;
                        }

                        try
                        {
                            colIndex = 0;
                            // The cells array is sized by the first result's column count, while
                            // colIndex walks this result's own properties in order. A result with
                            // more properties than the first indexes past the array. That throws
                            // inside the try and starts the text-column retry.
                            object[] cells = new object[dt.Columns.Count];
                            foreach (PSPropertyInfo column in result.Properties)
                            {
                                // Checks run in this order: null, the text-only retry, bool, the
                                // parsed size columns, then the known types. A bool in a Quota
                                // column therefore stays a bool.
                                if (column.Value == null)
                                {
                                    cells[colIndex] = null;
                                }
                                else if (doNotMapping)
                                {
                                    cells[colIndex] = column.Value.ToString();
                                }
                                else if (column.Value is bool)
                                {
                                    cells[colIndex] = column.Value;
                                }
                                else if (DoubleNumberColumn.Contains(colIndex))
                                {
                                    // Size text is read from its "(N bytes)" part with commas and
                                    // dots removed. Example: "1.5 GB (1,610,612,736 bytes)" gives
                                    // 1610612736, which becomes 1536 after dividing by 1048576
                                    // when normalizing. Text without that part leaves group 1
                                    // empty, so TryParse fails and the cell is null.
                                    Match quota = new System.Text.RegularExpressions.Regex(@"\((.*?) bytes\)").Match(column.Value.ToString());

                                    double size;
                                    if (double.TryParse(quota.Groups[1].ToString().Replace(",", "").Replace(".", ""), out size))
                                        cells[colIndex] = size / (NormalizeColumnName ? 1048576 : 1); // (MBs);
                                    else
                                        cells[colIndex] = null;
                                }
                                else if (column.Value is byte[])
                                {
                                    cells[colIndex] = column.Value;
                                }
                                else if (column.Value is int)
                                {
                                    cells[colIndex] = column.Value;
                                }
                                else if (column.Value is long)
                                {
                                    cells[colIndex] = column.Value;
                                }
                                else if (column.Value is uint)
                                {
                                    cells[colIndex] = column.Value;
                                }
                                else if (column.Value is ulong)
                                {
                                    cells[colIndex] = column.Value;
                                }
                                else if (column.Value is short)
                                {
                                    cells[colIndex] = column.Value;
                                }
                                else if (column.Value is byte)
                                {
                                    cells[colIndex] = column.Value;
                                }
                                else if (column.Value is float)
                                {
                                    cells[colIndex] = column.Value;
                                }
                                else if (column.Value is double)
                                {
                                    cells[colIndex] = column.Value;
                                }
                                else if (column.Value is DateTime)
                                {
                                    cells[colIndex] = column.Value;
                                }
                                else if (column.Value is string)
                                {
                                    cells[colIndex] = column.Value;
                                }
                                else if (column.Value is PSObject)
                                {
                                    // Nested PSObjects are stored as their text form, matching the
                                    // string columns the local schema gives them.
                                    cells[colIndex] = column.Value.ToString();
                                }
                                else if (column.Value is Guid)
                                {
                                    cells[colIndex] = column.Value;
                                }
                                else if (BaseValueTypeColumn.Contains(colIndex))
                                {
                                    cells[colIndex] = column.Value;
                                }
                                else if (isRemotingRequest)
                                {
                                    cells[colIndex] = column.Value.ToString();
                                }
                                else
                                {
                                    // Local requests log each unrecognized runtime type name once
                                    // per process, tracked in the static nonHandledTypes list, and
                                    // store the value's text.
                                    if (!nonHandledTypes.Contains(column.Value.GetType().ToString()))
                                    {
                                        nonHandledTypes.Add(column.Value.GetType().ToString());
                                        LogEntry("Unhandled Type: " + column.Value.GetType().ToString(), EventLogEntryType.Error);
                                    }
                                    cells[colIndex] = column.Value.ToString();
                                }
                                colIndex++;
                            }

                            dt.Rows.Add(cells);
                        }
                        catch
                        {
                            // Text columns are the last fallback: a row that fails with them too
                            // is an error for the caller.
                            if (doNotMapping) throw;
                            doNotMapping = true;
                            restartMapping = true;
                            break;
                        }
                    }

                    // continue rebuilds the table with only text columns. break ends the loop once
                    // every result has been added.
                    if (restartMapping) continue;

                    break;
                }
            }
                
            results.Clear();
            results = null;

            return dt;
        }

        /// <summary>
        /// Type names already reported as unhandled. The list is shared by all calls for the life
        /// of the process.
        /// </summary>
        private static List<string> nonHandledTypes = new List<string>();
        /// <summary>
        /// Log target that Init sets to this control's message box. Because it is static, it points
        /// at the control that ran Init most recently.
        /// </summary>
        private static TextBox txtLogEntries = null;

        /// <summary>
        /// Appends the message on a new line. The entry type is not used, and messages logged while
        /// no text box is set are dropped.
        /// </summary>
        private static void LogEntry(string message, EventLogEntryType logType)
        {
            if (txtLogEntries != null) txtLogEntries.AppendText(System.Environment.NewLine + message);
        }

        /// <summary>
        /// Gets the executable's folder by cutting the module file name out of the assembly
        /// location. Example: C:\App\Tool.exe gives C:\App\.
        /// </summary>
        private string strWorkingDirectory = Assembly.GetExecutingAssembly().Location.Replace(Assembly.GetExecutingAssembly().ManifestModule.Name, "");
        private System.ComponentModel.IContainer components;
        private Panel pnlContent;
        private Panel pnlUpdateSettingsHeader;
        private PictureBox pictureBox3;
        private Label label14;
        private TextBox txtExchangeVersion;
        private Label label1;
        private Button btnInstall;
        private Label label2;
        private TextBox txtMessages;
        private Button btnEnable;

        /// <summary>
        /// Builds only the child controls. All server probing waits for the Load event.
        /// </summary>
        public MailMonitoringUserControl(MainForm mainForm)
            : base(mainForm)
        {
            InitializeComponent();
        }

        private void MailMonitoringUserControl_Load(object sender, EventArgs e)
        {
            Init();
        }

        /// <summary>
        /// Runs on Load and again on Retry. Each early exit leaves a message on the page and, where
        /// the remedy lies outside this control, hides the buttons. Any exception from WMI or a
        /// cmdlet is shown and logged, and the buttons keep whatever state was reached before it.
        /// </summary>
        private void Init()
        {
            try
            {
                // The button shows Retry so the check can run again once the main service list is
                // filled.
                if (MainForm.ServiceItems == null || MainForm.ServiceItems.Count == 0)
                {
                    btnInstall.Visible = true;
                    btnInstall.Text = "Retry";
                    MessageBox.Show("Main Service has not been initialized.");
                    return;
                }

                // The service's config file marks an installed service. Its folder later also
                // becomes the agent's home during install.
                if (!File.Exists(Path.Combine(MainForm.ServiceItems[0].ServiceFolder, "EXDataCollectionService.exe.config")))
                {
                    btnInstall.Visible = true;
                    btnInstall.Text = "Retry";
                    MessageBox.Show("Please, install the service first!");
                    return;
                }

                // Clearing the credentials makes a connection built afterwards use HTTP with
                // default authentication.
                UserName = null;
                Password = null; 

                btnInstall.Visible = false;
                btnInstall.Text = "Install";
                ExchangeServer = MainForm.ServiceItems[0].MachineName;

                // From here on, LogEntry writes into this control's message box.
                txtLogEntries = txtMessages;

                #region Check if EMS or Remoting
                // Lists the namespaces under the server's WMI root using the current Windows
                // identity. Finding MicrosoftExchangeV2 switches the page to the WMI path.
                ManagementScope managementScope = new ManagementScope("\\\\" + ExchangeServer + "\\root");
                managementScope.Connect();

                ManagementClass mncClass = new ManagementClass(managementScope, new ManagementPath("__namespace"), new ObjectGetOptions(null));
                foreach (ManagementObject mnsInstance in mncClass.GetInstances())
                {
                    if (mnsInstance["Name"].ToString() == "MicrosoftExchangeV2")
                    {
                        UseEMS = false;
                        break;
                    }
                }
                #endregion

                #region Get Server's FQDN
                managementScope = new ManagementScope("\\\\" + ExchangeServer + "\\root\\cimv2");
                managementScope.Connect();

                // Only the first Win32_ComputerSystem instance is read. When both host and domain
                // are set, the result is host.domain. A domain without a host name is used on its
                // own. A null or empty domain leaves ExchangeServer as the machine name.
                ObjectQuery query = new ObjectQuery("SELECT DNSHostName,Domain FROM Win32_ComputerSystem");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(managementScope, query);
                ManagementObjectCollection queryCollection = searcher.Get();
                string hostname = "", domain = "";
                foreach (ManagementObject mngObj in queryCollection)
                {
                    hostname = (string)mngObj["DNSHostName"];
                    domain = (string)mngObj["Domain"];
                    if (!string.IsNullOrEmpty(domain) && !string.IsNullOrEmpty(hostname))
                    {
                        domain = hostname + "." + domain;
                        break;
                    }
                    else if (domain != null)
                    {
                        break;
                    }

                    domain = "";
                    break;
                }
                if (!string.IsNullOrEmpty(domain)) ExchangeServer = domain;
                #endregion

                #region Getting Exchange Version Information
                // These locals hide the fields of the same names. Only the version values, version
                // text, name, distinguished name and FQDN are copied back to fields further down.
                string exVersion = "", ServerRoles = "";
                double ExchangeServerVersion = 6.5;
                int ExchangeProductVersion = 2003;

                List<string> ExchangeServerRoles = new List<string>();
                string ExchangeServerName = "", distinguishedName = "", fqdName = "";

                if (UseEMS)
                {
                    // Reads the first row of Get-ExchangeServer. The connection description
                    // created by the first call is reused by every later cmdlet.
                    DataTable dt = ExecuteCmdLet(ExchangeServer, "Get-ExchangeServer");
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        exVersion = dt.Rows[0]["AdminDisplayVersion"] as string;
                        if (!string.IsNullOrEmpty(exVersion))
                        {
                            // Any failure in this block, such as a missing column or a DBNull cast
                            // to bool, is swallowed. Values read before the failure remain, and
                            // the rest keep their defaults.
                            try
                            {
                                object edition = dt.Rows[0]["Edition"];
                                object site = dt.Rows[0]["Site"];
                                ExchangeServerName = dt.Rows[0]["Name"] as string;
                                distinguishedName = dt.Rows[0]["DistinguishedName"] as string;
                                fqdName = dt.Rows[0]["Fqdn"] as string;

                                if (!string.IsNullOrEmpty(exVersion))
                                {
                                    // The second space-separated token is the number, read with
                                    // a dot whatever the culture. "Version 14.3 (Build ...)" gives
                                    // 14.3. If it cannot be parsed the default 6.5 remains.
                                    string[] ver = exVersion.Split(new char[] { ' ' });
                                    double dbl;
                                    if (ver.Length > 1 && double.TryParse(ver[1], NumberStyles.Float, CultureInfo.InvariantCulture, out dbl)) ExchangeServerVersion = dbl;
                                }

                                ServerRoles = dt.Rows[0]["ServerRole"] as string;
                                if (!string.IsNullOrEmpty(ServerRoles))
                                {
                                    // Roles are lower-cased, split on commas and deduplicated.
                                    // Spaces around entries are kept, so "Mailbox, HubTransport"
                                    // gives "mailbox" and " hubtransport".
                                    string[] role = ServerRoles.ToLower().Split(new char[] { ',' });
                                    for (int nC = 0; nC < role.Length; nC++)
                                    {
                                        if (!ExchangeServerRoles.Contains(role[nC])) ExchangeServerRoles.Add(role[nC]);
                                    }
                                }

                                // IsE15OrLater takes priority. Otherwise IsE14OrLater gives 2010
                                // only for version text starting with "Version 14." and 2013 for
                                // anything else. With neither flag the product version stays 2003.
                                if (dt.Columns.Contains("IsE15OrLater") && (bool)dt.Rows[0]["IsE15OrLater"])
                                    ExchangeProductVersion = 2013;
                                else if (dt.Columns.Contains("IsE14OrLater") && ((bool)dt.Rows[0]["IsE14OrLater"]))
                                {
                                    if (exVersion.StartsWith("Version 14."))
                                        ExchangeProductVersion = 2010;
                                    else
                                        ExchangeProductVersion = 2013;
                                }
                            }
                            catch { }
                        }
                    }
                }
                else
                {
                    // WMI path: reads only the first Exchange_Server instance's version and name.
                    // ExchangeServerVersion stays at 6.5 here, so the below-7 branch further down
                    // is taken.
                    managementScope = new ManagementScope("\\\\" + ExchangeServer + "\\root\\MicrosoftExchangeV2");
                    managementScope.Connect();

                    query = new ObjectQuery("SELECT * FROM Exchange_Server");
                    searcher = new ManagementObjectSearcher(managementScope, query);
                    queryCollection = searcher.Get();
                    foreach (ManagementObject mngObj in queryCollection)
                    {
                        exVersion = mngObj["ExchangeVersion"].ToString();
                        ExchangeServerName = mngObj["Name"].ToString();
                        break;
                    }
                    managementScope = null;
                }

                // The as string casts above give null for a missing or non-text version, so the
                // label falls back to "Unknown".
                if (exVersion == null) exVersion = "Unknown";

                // The first of these substrings found in the version text picks the service-pack
                // label. The order of the tests therefore decides between overlapping matches, and
                // no match leaves the label empty.
                string ServicePack;
                if (exVersion.Contains("7226"))
                    ServicePack = "SP1";
                else if (exVersion.Contains("7638"))
                    ServicePack = "SP2";

                else if (exVersion.Contains("240.6"))
                    ServicePack = "SP1";
                else if (exVersion.Contains("176.2"))
                    ServicePack = "SP2";
                else if (exVersion.Contains("083.6"))
                    ServicePack = "SP3";

                else if (exVersion.Contains("218.15"))
                    ServicePack = "SP1";
                else if (exVersion.Contains("247.5"))
                    ServicePack = "SP2";
                else if (exVersion.Contains("123.4"))
                    ServicePack = "SP3";

                else if (exVersion.Contains("847.32"))
                    ServicePack = "SP1";
                else
                    ServicePack = "";

                // A found label is inserted after every opening parenthesis: "X (Build Y)" with
                // SP1 becomes "X (SP1-Build Y)".
                this.EXVersion = string.IsNullOrEmpty(ServicePack) ? exVersion : exVersion.Replace("(", "(" + ServicePack + "-");
                this.ExchangeServerVersion = ExchangeServerVersion;
                this.ExchangeProductVersion = ExchangeProductVersion;                
                this.DistinguishedName = distinguishedName;
                this.FQDN = fqdName;
                // Falls back to the local machine's name when the server reported none.
                this.ServerName = (string.IsNullOrEmpty(ExchangeServerName) ? System.Environment.MachineName : ExchangeServerName);
                txtExchangeVersion.Text = "MS Exchange " + ExchangeProductVersion.ToString() + " " + this.EXVersion;

                // The DLL is chosen from the numeric version and the label together. Versions from
                // 7 up to below 8, and any version and label pair not listed, leave
                // MailMonitorFile empty and lead to the unhandled-version message.
                if (ExchangeServerVersion >= 15.0)
                {
                    if (ServicePack == "RTM")
                        MailMonitorFile = "MailMonitor2013RTM.dll";
                    else if (ServicePack == "SP1")
                        MailMonitorFile = "MailMonitor2013SP1.dll";
                }
                else if (ExchangeServerVersion >= 14.0)
                {
                    if (ServicePack == "SP1")
                        MailMonitorFile = "MailMonitor2010SP1.dll";
                    else if (ServicePack == "SP2")
                        MailMonitorFile = "MailMonitor2010SP2.dll";
                    else if (ServicePack == "SP3")
                        MailMonitorFile = "MailMonitor2010SP3.dll";
                }
                else if (ExchangeServerVersion >= 8.0)
                {
                    if (ServicePack == "SP1")
                        MailMonitorFile = "MailMonitor2007SP1.dll";
                    else if (ServicePack == "SP2")
                        MailMonitorFile = "MailMonitor2007SP2.dll";
                    else if (ServicePack == "SP3")
                        MailMonitorFile = "MailMonitor2007SP3.dll";
                }
                else if (ExchangeServerVersion < 7)
                {
                    MailMonitorFile = "MailMonitor2003.dll";
                    btnEnable.Visible = false;
                    btnInstall.Visible = false;
                    txtMessages.Text = "Please, contact Fabrikam support for further instructions.  MS Exchange 2003 needs to be manually installed." +
                        " " + ExchangeProductVersion.ToString() + " " + this.EXVersion;

                    return;
                }

                if (string.IsNullOrEmpty(MailMonitorFile))
                {
                    btnEnable.Visible = false;
                    btnInstall.Visible = false;
                    txtMessages.Text = "Please, contact Fabrikam support for further instructions." +
                                       " Unhandled Exchange Version: " + ExchangeProductVersion.ToString() + " " + this.EXVersion;
                    return;
                }

                // Joins the chosen name with the MailMonitors subfolder of the install folder.
                // btnInstall_Click copies the DLL from this full path.
                MailMonitorFile = Path.Combine(MainForm.InstallFolder, "MailMonitors\\" + MailMonitorFile);
                #endregion

                #region Checking Mail Monitor Configuration Status
                // The agent's state is read only when the DLL exists locally and the server is
                // reached through cmdlets.
                if (File.Exists(MailMonitorFile))
                {                    
                    if (UseEMS)
                    {
                        DataTable dt = ExecuteCmdLet(ExchangeServer, "Get-TransportAgent");
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            // Enabled is overwritten for every row until the agent named
                            // EssMailAgent is found, so after the break it holds that agent's
                            // flag. Without a match, only the Install button is offered. If the
                            // cmdlet returns no rows, the buttons stay as they were set earlier.
                            bool GotIt = false, Enabled = false;
                            foreach (DataRow row in dt.Rows)
                            {
                                string agentName = row["Identity"] as string;
                                Enabled = (bool)row["Enabled"];
                                if (agentName == "EssMailAgent")
                                {
                                    GotIt = true;
                                    break;
                                }
                            }

                            if (GotIt)
                            {
                                btnEnable.Visible = true;
                                btnEnable.Text = Enabled ? "Disable" : "Enable";
                                btnInstall.Visible = true;
                                btnInstall.Text = "Uninstall";
                                LogEntry("The Mail Monitoring Agent has already been configured with current state: " +
                                    (Enabled ? "Enabled" : "Disabled"), EventLogEntryType.Information);
                            }
                            else
                            {
                                btnEnable.Visible = false;
                                btnInstall.Visible = true;
                                btnInstall.Text = "Install";
                            }

                            dt.Clear();
                            dt = null;
                        }
                    }
                    else
                    {
                        btnEnable.Visible = false;
                        btnInstall.Visible = false;
                        txtMessages.Text = "Please, contact Fabrikam support for further instructions.  MS Exchange 2003 needs to be manually installed." +
                            " " + ExchangeProductVersion.ToString() + " " + this.EXVersion;
                    }
                }
                else
                {
                    btnEnable.Visible = false;
                    btnInstall.Visible = false;
                    txtMessages.Text = "Please, contact Fabrikam support for further instructions. The file '" + MailMonitorFile + "' cannot be found.";
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Load errors are both shown and logged, including the stack trace when one
                // exists.
                MessageBox.Show("Form Load Error: " + ex.Message + (ex.StackTrace == null ? "" : "\n" + ex.StackTrace));
                LogEntry("Form Load Error: " + ex.Message + (ex.StackTrace == null ? "" : "\n" + ex.StackTrace), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Restarts the transport service through a local runspace rather than the remote
        /// connection, so it acts on the machine running this tool. The output is rendered by
        /// Out-String and logged. Any failure is only reported, together with a request to restart
        /// the service by hand.
        /// </summary>
        private void RestartTransportService()
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;

                string command = "Restart-Service -InputObject MSExchangeTransport";

                Collection<PSObject> results;
                using (Runspace runSpace = RunspaceFactory.CreateRunspace())
                {
                    runSpace.Open();

                    Pipeline pipeLine = runSpace.CreatePipeline();
                    pipeLine.Commands.AddScript(command);
                    pipeLine.Commands.Add("Out-String");

                    results = pipeLine.Invoke();

                    runSpace.Close();
                }

                StringBuilder stringBuilder = new StringBuilder();
                foreach (PSObject obj in results)
                {
                    stringBuilder.AppendLine(obj.ToString());
                }

                LogEntry(System.Environment.NewLine + stringBuilder.ToString(), EventLogEntryType.Information);
                Cursor.Current = Cursors.Default;

                MessageBox.Show("Please, wait a few minutes and confirm that the 'MSExchangeTransport' service is running!  If the Mail Monitoring Agent file has competibility issue, the service may stopped after being started.", "Service Restart Notification");
            }
            catch (Exception ex)
            {
                Cursor.Current = Cursors.Default;
                MessageBox.Show("Please, Restart the service: 'Microsoft Exchange Transport(MSExchangeTransport)'.  IMPORTANT: Please, wait a few minutes and confirm that the 'MSExchangeTransport' service is running!", "Service Restart Notification");
                LogEntry("Please, resta Service 'MSExchangeTransport' Restart Error: " + GetErrorInfo(ex), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// The button caption is the mode: "Retry" reruns Init, "Install" deploys and registers the
        /// agent, and any other caption uninstalls it.
        /// </summary>
        private void btnInstall_Click(object sender, EventArgs e)
        {
            if (btnInstall.Text == "Retry")
            {
                Init();
                return;
            }

            if (btnInstall.Text == "Install")
            {
                // Placeholder so the error log has a file name to show when a failure comes before
                // the DLL path is known.
                string mmDLLFile = "<Unknown>";

                try
                {
                    Cursor = Cursors.WaitCursor;

                    #region Create Temp Directory if Needed & Resetting Permissions
                    // Creates MailMonitor\Temp under the service folder. The Temp folder is the
                    // Offline Directory written into the agent's config below.
                    string mailMonitorHome = System.IO.Path.Combine(MainForm.ServiceItems[0].ServiceFolder, "MailMonitor\\");
                    if (!Directory.Exists(mailMonitorHome)) Directory.CreateDirectory(mailMonitorHome);

                    string path = System.IO.Path.Combine(mailMonitorHome, "Temp\\");
                    if (!Directory.Exists(path)) Directory.CreateDirectory(path);

                    #region Granting Modify Permission to 'Authenticated Users' & 'BUILTIN\\Users'
                    // Grants Modify on the Temp folder to both groups. A failure here only
                    // produces a warning, and the install continues.
                    try
                    {
                        FileSecurity fSecurity = File.GetAccessControl(path);
                        fSecurity.AddAccessRule(new FileSystemAccessRule("NT AUTHORITY\\Authenticated Users", FileSystemRights.Modify, AccessControlType.Allow));
                        fSecurity.AddAccessRule(new FileSystemAccessRule("BUILTIN\\Users", FileSystemRights.Modify, AccessControlType.Allow));
                        File.SetAccessControl(path, fSecurity);

                        DirectoryInfo dirInfo = new DirectoryInfo(path);
                        DirectorySecurity dirSecurity = dirInfo.GetAccessControl();
                        dirSecurity.AddAccessRule(new FileSystemAccessRule("BUILTIN\\Users", FileSystemRights.Modify, AccessControlType.Allow));
                        dirSecurity.AddAccessRule(new FileSystemAccessRule("NT AUTHORITY\\Authenticated Users", FileSystemRights.Modify, AccessControlType.Allow));
                        dirInfo.SetAccessControl(dirSecurity);
                    }
                    catch (Exception excep)
                    {
                        MessageBox.Show("Unable to give NTFS 'Modify' Permission to 'BUILTIN\\Users' for Folder: " + path +
                                        "\nThis permission is needed by the Email Monitor to write offline files is the SQL storage is unavailable." +
                                        "\nPlease, configure it manually!", "Setting Access on Temp Folder");

                        LogEntry("Unable to give NTFS 'Modify' Permission to 'BUILTIN\\Users' for Folder: " + path + "." +
                                 "  This permission is needed by the Email Monitor to write offline files is the SQL storage is unavailable." +
                                 "  Please, configure it manually!\n" + GetErrorInfo(excep), EventLogEntryType.Warning);
                    }
                    #endregion
                    #endregion

                    #region Copy Mail Monitor File into the MailMonitor sub-dir of the Service Main Dir
                    // The agent is always deployed under the fixed name MailMonitor.dll, whichever
                    // version file was chosen.
                    mmDLLFile = System.IO.Path.Combine(mailMonitorHome, "MailMonitor.dll");

                    if (!File.Exists(MailMonitorFile))
                        throw new Exception("Invalid Mail Monitoring Agent File: " + MailMonitorFile);

                    // Deleting first lets a locked file stop the install before anything is
                    // registered. That return skips the catch and leaves the buttons as they were.
                    if (File.Exists(mmDLLFile))
                    {
                        try
                        {
                            File.Delete(mmDLLFile);
                        }
                        catch (Exception)
                        {
                            MessageBox.Show("The '" + mmDLLFile + "' file cannot be overwritten. It's already being used.", "File Deletion Error");
                            LogEntry("The '" + mmDLLFile + "' file cannot be overwritten. It's already being used.", EventLogEntryType.Warning);
                            return;
                        }
                    }
                    File.Copy(MailMonitorFile, mmDLLFile, true);
                    #endregion

                    #region Prepare & Update Mail Monitor's App.Config File
                    // mainDir starts as the MailMonitor folder and is reused inside the try for
                    // the config file's path.
                    string mainDir = System.IO.Path.Combine(MainForm.ServiceItems[0].ServiceFolder, "MailMonitor\\");

                    string serviceConfigFile = System.IO.Path.Combine(MainForm.ServiceItems[0].ServiceFolder, "EXDataCollectionService.exe.config");

                    string mmConfigSourceFile = System.IO.Path.Combine(MainForm.InstallFolder, "MailMonitors\\app.config");

                    try
                    {
                        if (!Directory.Exists(mainDir)) Directory.CreateDirectory(mainDir);

                        mainDir = System.IO.Path.Combine(mainDir, "MailMonitor.dll.config");

                        // The template is copied only when no config exists yet, so settings from
                        // an earlier install are kept and then updated.
                        if (!File.Exists(mainDir))
                            File.Copy(mmConfigSourceFile, mainDir, true);

                        #region Transferring SQL Connection String from the Service's App.Config and Updating DB & Email Monitor Storage Paths
                        Configuration mailMonitorConfigFile = MainForm.OpenExeConfiguration(mainDir);
                        Configuration serviceConfigurationFile = MainForm.OpenExeConfiguration(serviceConfigFile);

                        // The agent's connection string is the service's string with MSEXCompanion
                        // replaced by MSESEmailMonitor. A missing key in either file throws and
                        // falls into the error report below.
                        mailMonitorConfigFile.AppSettings.Settings["SQL Connection String"].Value = 
                            serviceConfigurationFile.AppSettings.Settings["SQL Connection String"].Value.Replace("MSEXCompanion", "MSESEmailMonitor");

                        mailMonitorConfigFile.AppSettings.Settings["Offline Directory"].Value = 
                            Path.Combine(MainForm.ServiceItems[0].ServiceFolder, "MailMonitor\\Temp\\");

                        mailMonitorConfigFile.Save(ConfigurationSaveMode.Minimal);
                        #endregion
                    }
                    catch (Exception excep)
                    {
                        MessageBox.Show("Please, configure the file manually. Email Monitoring Configuration File Error: " + excep.Message);
                        LogEntry("\nService File: " + serviceConfigFile +
                                 ";\nEmail Monitor Config Source File: " + mmConfigSourceFile +
                                 ";\nEmail Monitor Config Dest File: " + mainDir + "\n" +
                                 "Email Monitoring Configuration File Error: " + excep.Message, EventLogEntryType.Error);
                    }
                    #endregion

                    // The install button is enabled again only after both cmdlets succeed. If
                    // either one throws, the catch logs the error and the button stays disabled.
                    btnInstall.Enabled = false;

                    //Install As Transport Agent
                    Dictionary<string, object> parameters = new Dictionary<string, object>();
                    // Registers the copied DLL under the agent name that Init later looks for in
                    // the Get-TransportAgent output.
                    parameters.Add("Name", "EssMailAgent");
                    parameters.Add("TransportAgentFactory", "TeltaTia.MailMonitor");
                    parameters.Add("AssemblyPath", mmDLLFile);
                    parameters.Add("-Confirm", false);
                    ExecuteCmdLet(ExchangeServer, "Install-TransportAgent", parameters);

                    //Enable the Agent
                    parameters.Clear();
                    // Enabling is a separate cmdlet that takes only the identity. The dialog below
                    // offers the transport service restart that the messages ask for.
                    parameters.Add("Identity", "EssMailAgent");
                    ExecuteCmdLet(ExchangeServer, "Enable-TransportAgent", parameters);

                    btnEnable.Visible = true;
                    btnEnable.Text = "Disable";

                    btnInstall.Enabled = true;
                    btnInstall.Text = "Uninstall";

                    if (MessageBox.Show(this, "Do you want to restart the service 'Microsoft Exchange Transport(MSExchangeTransport)'? " +
                        "IMPORTANT: Please, wait a few minutes and confirm that the 'MSExchangeTransport' service is running! If the service does not start, " +
                        "please, uninstall the Mail Monitoring Agent and contact Fabrikam Support", "Service Restart Confirmation", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        RestartTransportService();
                    }
                    else
                    {
                        MessageBox.Show("The Mail Monitoring Agent is been installed. Please, Restart the service: 'Microsoft Exchange Transport(MSExchangeTransport)'.  IMPORTANT: Please, wait a few minutes and confirm that the 'MSExchangeTransport' service is running!", "Service Restart Notification");
                        LogEntry(System.Environment.NewLine + "The Mail Monitor has been installed and enabled. Please, Restart the service: 'Microsoft Exchange Transport(MSExchangeTransport)'.  IMPORTANT: Please, wait a few minutes and confirm that the 'MSExchangeTransport' service is running!", EventLogEntryType.Information);
                    }

                    Cursor = Cursors.Default;
                }
                catch (Exception ex)
                {
                    Cursor = Cursors.Default;
                    LogEntry("The Mail Monitoring Agent File '" + mmDLLFile + "' Installation Error: " + GetErrorInfo(ex), EventLogEntryType.Error);
                }
                finally
                {
                    Cursor = Cursors.Default;
                }
            }
            else
            {
                // Uninstalls with confirmation turned off and hides the enable button. The install
                // button returns to Install mode whether or not the service is restarted.
                try
                {
                    Cursor = Cursors.WaitCursor;
                    //Uninstall the Agent
                    Dictionary<string, object> parameters = new Dictionary<string, object>();
                    parameters.Add("Identity", "EssMailAgent");
                    parameters.Add("-Confirm", false);
                    ExecuteCmdLet(ExchangeServer, "Uninstall-TransportAgent", parameters);

                    btnEnable.Visible = false;
                    btnEnable.Text = "Enable";

                    btnInstall.Enabled = true;
                    btnInstall.Text = "Install";

                    Cursor = Cursors.Default;

                    if (MessageBox.Show(this, "Do you want to restart the service 'Microsoft Exchange Transport(MSExchangeTransport)'? " +
                       "IMPORTANT: Please, wait a few minutes and confirm that the 'MSExchangeTransport' service is running! If the service does not start, " +
                       "please, uninstall the Mail Monitoring Agent and contact Fabrikam Support", "Service Restart Confirmation", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        Cursor = Cursors.WaitCursor;
                        RestartTransportService();
                        Cursor = Cursors.Default;
                    }
                    else
                    {
                        Cursor = Cursors.Default;
                        MessageBox.Show("The Mail Monitoring Agent is been uninstalled. Please, Restart the service: 'Microsoft Exchange Transport(MSExchangeTransport)'.  IMPORTANT: Please, wait a few minutes and confirm that the 'MSExchangeTransport' service is running!", "Service Restart Notification");
                        LogEntry("The Mail Monitoring Agent has been disabled and uninstalled. Please, Restart the service: 'Microsoft Exchange Transport(MSExchangeTransport)'.  IMPORTANT: Please, wait a few minutes and confirm that the 'MSExchangeTransport' service is running!", EventLogEntryType.Warning);
                    }
                }
                catch (Exception ex)
                {
                    Cursor = Cursors.Default;
                    LogEntry("Mail Monitoring Agent Uninstallation Error: " + GetErrorInfo(ex), EventLogEntryType.Error);
                }
                finally
                {
                    Cursor = Cursors.Default;
                }
            }
        }

		/// <summary>
		/// The caption is the mode: "Enable" runs Enable-TransportAgent, and any other caption runs
		/// Disable-TransportAgent with confirmation turned off. The caption changes only after the
		/// cmdlet and the restart prompt complete, so a failed cmdlet leaves it unchanged.
		/// </summary>
		private void btnEnable_Click(object sender, EventArgs e)
		{
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("Identity", "EssMailAgent");

            if (btnEnable.Text == "Enable")
            {
                try
                {
                    ExecuteCmdLet(ExchangeServer, "Enable-TransportAgent", parameters);

                    if (MessageBox.Show(this, "Do you want to restart the service 'Microsoft Exchange Transport(MSExchangeTransport)'? " +
                        "IMPORTANT: Please, wait a few minutes and confirm that the 'MSExchangeTransport' service is running! If the service does not start, " +
                        "please, uninstall the Mail Monitoring Agent and contact Fabrikam Support", "Service Restart Confirmation", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        RestartTransportService();
                        MessageBox.Show("The Mail Monitoring Agent has been enabled.", "State Change Notification");
                        LogEntry("The Mail Monitoring Agent has been enabled.", EventLogEntryType.Warning);
                    }
                    else
                    {
                        MessageBox.Show("The Mail Monitoring Agent has been enabled. Please, Restart the service: 'Microsoft Exchange Transport(MSExchangeTransport)'.  IMPORTANT: Please, wait a few minutes and confirm that the 'MSExchangeTransport' service is running!", "Service Restart Notification");
                        LogEntry("The Mail Monitoring Agent has been enabled. Please, Restart the service: 'Microsoft Exchange Transport(MSExchangeTransport)'.  IMPORTANT: Please, wait a few minutes and confirm that the 'MSExchangeTransport' service is running!", EventLogEntryType.Warning);
                    }

                    btnEnable.Text = "Disable";
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    LogEntry("The Mail Monitoring Agent Enabling Error: " + GetErrorInfo(ex), EventLogEntryType.Error);
                }
            }
            else
            {
                try
                {
                    parameters.Add("-Confirm", false);
                    ExecuteCmdLet(ExchangeServer, "Disable-TransportAgent", parameters);

                    btnEnable.Visible = true;

                    if (MessageBox.Show(this, "Do you want to restart the service 'Microsoft Exchange Transport(MSExchangeTransport)'? " +
                        "IMPORTANT: Please, wait a few minutes and confirm that the 'MSExchangeTransport' service is running! If the service does not start, " +
                        "please, uninstall the Mail Monitoring Agent and contact Fabrikam Support", "Service Restart Confirmation", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        RestartTransportService();
                        MessageBox.Show("The Mail Monitoring Agent has been disabled.", "State Change Notification");
                        LogEntry("The Mail Monitoring Agent has been disabled.", EventLogEntryType.Warning);
                    }
                    else
                    {
                        MessageBox.Show("The Mail Monitoring Agent has been disabled. Please, Restart the service: 'Microsoft Exchange Transport(MSExchangeTransport)'.  IMPORTANT: Please, wait a few minutes and confirm that the 'MSExchangeTransport' service is running!", "Service Restart Notification");
                        LogEntry("The Mail Monitoring Agent has been disabled. Please, Restart the service: 'Microsoft Exchange Transport(MSExchangeTransport)'.  IMPORTANT: Please, wait a few minutes and confirm that the 'MSExchangeTransport' service is running!", EventLogEntryType.Warning);
                    }

                    btnEnable.Visible = true; 
                    btnEnable.Text = "Enable";
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    LogEntry("The Mail Monitoring Agent Disabling Error: " + GetErrorInfo(ex), EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// Disposes the designer's components before the base control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: both action buttons start hidden, and only Init makes them visible.
        /// Load is wired to run Init, and each button is wired to its click handler.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlContent = new System.Windows.Forms.Panel();
            this.label2 = new System.Windows.Forms.Label();
            this.txtMessages = new System.Windows.Forms.TextBox();
            this.btnEnable = new System.Windows.Forms.Button();
            this.txtExchangeVersion = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnInstall = new System.Windows.Forms.Button();
            this.pnlUpdateSettingsHeader = new System.Windows.Forms.Panel();
            this.pictureBox3 = new System.Windows.Forms.PictureBox();
            this.label14 = new System.Windows.Forms.Label();
            this.pnlContent.SuspendLayout();
            this.pnlUpdateSettingsHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).BeginInit();
            this.SuspendLayout();
            // 
            // pnlContent
            // 
            this.pnlContent.Controls.Add(this.label2);
            this.pnlContent.Controls.Add(this.txtMessages);
            this.pnlContent.Controls.Add(this.btnEnable);
            this.pnlContent.Controls.Add(this.txtExchangeVersion);
            this.pnlContent.Controls.Add(this.label1);
            this.pnlContent.Controls.Add(this.btnInstall);
            this.pnlContent.Controls.Add(this.pnlUpdateSettingsHeader);
            this.pnlContent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlContent.Location = new System.Drawing.Point(0, 0);
            this.pnlContent.Margin = new System.Windows.Forms.Padding(0);
            this.pnlContent.Name = "pnlContent";
            this.pnlContent.Size = new System.Drawing.Size(700, 350);
            this.pnlContent.TabIndex = 0;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(16, 183);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(59, 13);
            this.label2.TabIndex = 14;
            this.label2.Text = "Event Log:";
            // 
            // txtMessages
            // 
            this.txtMessages.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtMessages.Location = new System.Drawing.Point(118, 180);
            this.txtMessages.Multiline = true;
            this.txtMessages.Name = "txtMessages";
            this.txtMessages.ReadOnly = true;
            this.txtMessages.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtMessages.Size = new System.Drawing.Size(559, 151);
            this.txtMessages.TabIndex = 3;
            // 
            // btnEnable
            // 
            this.btnEnable.Location = new System.Drawing.Point(118, 121);
            this.btnEnable.Name = "btnEnable";
            this.btnEnable.Size = new System.Drawing.Size(110, 32);
            this.btnEnable.TabIndex = 2;
            this.btnEnable.Text = "Enable";
            this.btnEnable.UseVisualStyleBackColor = true;
            this.btnEnable.Visible = false;
            this.btnEnable.Click += new System.EventHandler(this.btnEnable_Click);
            // 
            // txtExchangeVersion
            // 
            this.txtExchangeVersion.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtExchangeVersion.Location = new System.Drawing.Point(118, 42);
            this.txtExchangeVersion.Name = "txtExchangeVersion";
            this.txtExchangeVersion.ReadOnly = true;
            this.txtExchangeVersion.Size = new System.Drawing.Size(559, 20);
            this.txtExchangeVersion.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(16, 45);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(96, 13);
            this.label1.TabIndex = 10;
            this.label1.Text = "Exchange Version:";
            // 
            // btnInstall
            // 
            this.btnInstall.Location = new System.Drawing.Point(118, 83);
            this.btnInstall.Name = "btnInstall";
            this.btnInstall.Size = new System.Drawing.Size(110, 32);
            this.btnInstall.TabIndex = 1;
            this.btnInstall.Text = "Install";
            this.btnInstall.UseVisualStyleBackColor = true;
            this.btnInstall.Visible = false;
            this.btnInstall.Click += new System.EventHandler(this.btnInstall_Click);
            // 
            // pnlUpdateSettingsHeader
            // 
            this.pnlUpdateSettingsHeader.BackColor = System.Drawing.Color.LightGray;
            this.pnlUpdateSettingsHeader.Controls.Add(this.pictureBox3);
            this.pnlUpdateSettingsHeader.Controls.Add(this.label14);
            this.pnlUpdateSettingsHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlUpdateSettingsHeader.Location = new System.Drawing.Point(0, 0);
            this.pnlUpdateSettingsHeader.Name = "pnlUpdateSettingsHeader";
            this.pnlUpdateSettingsHeader.Size = new System.Drawing.Size(700, 25);
            this.pnlUpdateSettingsHeader.TabIndex = 6;
            // 
            // pictureBox3
            // 
            this.pictureBox3.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox3.Image = global::SharedResourcesAdmin.MailMonitor16x16;
            this.pictureBox3.Location = new System.Drawing.Point(6, 5);
            this.pictureBox3.Margin = new System.Windows.Forms.Padding(0);
            this.pictureBox3.Name = "pictureBox3";
            this.pictureBox3.Size = new System.Drawing.Size(16, 16);
            this.pictureBox3.TabIndex = 1;
            this.pictureBox3.TabStop = false;
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.BackColor = System.Drawing.Color.Transparent;
            this.label14.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label14.Location = new System.Drawing.Point(26, 5);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(142, 14);
            this.label14.TabIndex = 0;
            this.label14.Text = "Mail Monitoring Agent";
            // 
            // MailMonitoringUserControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.pnlContent);
            this.Name = "MailMonitoringUserControl";
            this.Size = new System.Drawing.Size(700, 350);
            this.Load += new System.EventHandler(this.MailMonitoringUserControl_Load);
            this.pnlContent.ResumeLayout(false);
            this.pnlContent.PerformLayout();
            this.pnlUpdateSettingsHeader.ResumeLayout(false);
            this.pnlUpdateSettingsHeader.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
