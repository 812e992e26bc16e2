/*
 * Sets up Microsoft.Data.ConnectionUI connection dialogs in two ways: SqlDataConnectionDialog
 * returns a new dialog whose only data source, and its selected source and provider, are SQL
 * Server. LoadConfiguration instead fills a dialog the caller already holds with a fixed list of
 * sources.
 */
using Microsoft.Data.ConnectionUI;

namespace TeltaTia
{
    public static class DataConnectionDialogHelper
    {
        public static DataConnectionDialog SqlDataConnectionDialog()
        {
            return new DataConnectionDialog()
            {
                DataSources =
                {
                    DataSource.SqlDataSource
                },
                SelectedDataSource = DataSource.SqlDataSource,
                SelectedDataProvider = DataProvider.SqlDataProvider
            };
        }

        public static void LoadConfiguration(DataConnectionDialog dialog)
        {
            dialog.DataSources.Add(DataSource.SqlDataSource);
            dialog.DataSources.Add(DataSource.SqlFileDataSource);
            dialog.DataSources.Add(DataSource.OracleDataSource);
            dialog.DataSources.Add(DataSource.AccessDataSource);
            dialog.DataSources.Add(DataSource.OdbcDataSource);
            dialog.UnspecifiedDataSource.Providers.Add(DataProvider.SqlDataProvider);
            dialog.UnspecifiedDataSource.Providers.Add(DataProvider.OracleDataProvider);
            dialog.UnspecifiedDataSource.Providers.Add(DataProvider.OleDBDataProvider);
            dialog.UnspecifiedDataSource.Providers.Add(DataProvider.OdbcDataProvider);
            // The unspecified source is added last, after its four providers are registered, so it
            // ends the list of sources.
            dialog.DataSources.Add(dialog.UnspecifiedDataSource);
        }
    }
}
