// Stand-in for Microsoft.Data.ConnectionUI (the Data Connection dialog library), which is not
// served: only the members that TeltaTia's DataConnectionDialogHelper calls.
using System.Collections.ObjectModel;

namespace Microsoft.Data.ConnectionUI
{
    /// <summary>
    /// A kind of data store, with the providers that can reach it.
    /// </summary>
    public class DataSource
    {
        public static readonly DataSource SqlDataSource = new DataSource("MicrosoftSqlServer", "Microsoft SQL Server", DataProvider.SqlDataProvider);
        public static readonly DataSource SqlFileDataSource = new DataSource("MicrosoftSqlServerFile", "Microsoft SQL Server Database File", DataProvider.SqlDataProvider);
        public static readonly DataSource OracleDataSource = new DataSource("Oracle", "Oracle Database", DataProvider.OracleDataProvider, DataProvider.OleDBDataProvider);
        public static readonly DataSource AccessDataSource = new DataSource("MicrosoftAccess", "Microsoft Access Database File", DataProvider.OleDBDataProvider);
        public static readonly DataSource OdbcDataSource = new DataSource("OdbcDsn", "Microsoft ODBC Data Source", DataProvider.OdbcDataProvider);

        public DataSource(string name, string displayName, params DataProvider[] providers)
        {
            Name = name;
            DisplayName = displayName;
            Providers = new Collection<DataProvider>();
            foreach (DataProvider provider in providers)
            {
                Providers.Add(provider);
            }
        }

        public string Name
        {
            get;
            private set;
        }

        public string DisplayName
        {
            get;
            private set;
        }

        public Collection<DataProvider> Providers
        {
            get;
            private set;
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
