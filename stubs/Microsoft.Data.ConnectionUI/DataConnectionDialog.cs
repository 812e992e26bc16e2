// Stand-in for Microsoft.Data.ConnectionUI (the Data Connection dialog library), which is not
// served: only the members that TeltaTia's DataConnectionDialogHelper calls.
using System;
using System.Collections.ObjectModel;

namespace Microsoft.Data.ConnectionUI
{
    /// <summary>
    /// The dialog's choices: the data sources it offers, the source and provider selected among
    /// them, and the unspecified source that lists providers outside the named sources.
    /// </summary>
    public class DataConnectionDialog
    {
        private DataSource selectedDataSource;
        private DataProvider selectedDataProvider;

        public DataConnectionDialog()
        {
            DataSources = new Collection<DataSource>();
            UnspecifiedDataSource = new DataSource("<other>");
        }

        public Collection<DataSource> DataSources
        {
            get;
            private set;
        }

        public DataSource UnspecifiedDataSource
        {
            get;
            private set;
        }

        /// <summary>
        /// Only a source the dialog offers can be selected; selecting another source drops a
        /// provider that source does not list.
        /// </summary>
        public DataSource SelectedDataSource
        {
            get
            {
                return selectedDataSource;
            }
            set
            {
                if (value != null && !DataSources.Contains(value))
                {
                    throw new InvalidOperationException("The data source '" + value.DisplayName + "' is not offered by this dialog.");
                }

                selectedDataSource = value;
                if (selectedDataProvider != null && (value == null || !value.Providers.Contains(selectedDataProvider)))
                {
                    selectedDataProvider = null;
                }
            }
        }

        /// <summary>
        /// Only a provider of the selected source can be selected.
        /// </summary>
        public DataProvider SelectedDataProvider
        {
            get
            {
                return selectedDataProvider;
            }
            set
            {
                if (value != null && (selectedDataSource == null || !selectedDataSource.Providers.Contains(value)))
                {
                    throw new InvalidOperationException("The data provider '" + value.DisplayName + "' is not available for the selected data source.");
                }

                selectedDataProvider = value;
            }
        }
    }
}
