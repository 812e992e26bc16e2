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
        public static readonly DataSource SqlDataSource = new DataSource("Microsoft SQL Server", DataProvider.SqlDataProvider);
        public static readonly DataSource SqlFileDataSource = new DataSource("Microsoft SQL Server Database File", DataProvider.SqlDataProvider);
        public static readonly DataSource OracleDataSource = new DataSource("Oracle Database", DataProvider.OracleDataProvider, DataProvider.OleDBDataProvider);
        public static readonly DataSource AccessDataSource = new DataSource("Microsoft Access Database File", DataProvider.OleDBDataProvider);
        public static readonly DataSource OdbcDataSource = new DataSource("Microsoft ODBC Data Source", DataProvider.OdbcDataProvider);

        public DataSource(string displayName, params DataProvider[] providers)
        {
            DisplayName = displayName;
            Providers = new Collection<DataProvider>();
            foreach (DataProvider provider in providers)
            {
                Providers.Add(provider);
            }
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
    }
}
