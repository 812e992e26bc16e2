// Stand-in for Microsoft.Data.ConnectionUI (the Data Connection dialog library), which is not
// served: only the members that TeltaTia's DataConnectionDialogHelper calls.
namespace Microsoft.Data.ConnectionUI
{
    /// <summary>
    /// A .NET data provider.
    /// </summary>
    public class DataProvider
    {
        public static readonly DataProvider SqlDataProvider = new DataProvider(".NET Framework Data Provider for SQL Server");
        public static readonly DataProvider OracleDataProvider = new DataProvider(".NET Framework Data Provider for Oracle");
        public static readonly DataProvider OleDBDataProvider = new DataProvider(".NET Framework Data Provider for OLE DB");
        public static readonly DataProvider OdbcDataProvider = new DataProvider(".NET Framework Data Provider for ODBC");

        public DataProvider(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName
        {
            get;
            private set;
        }
    }
}
