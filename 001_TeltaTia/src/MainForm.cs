using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace TeltaTia
{
    /// <summary>
    /// The console's main window: a menu with one item per panel, and the chosen panel beside it.
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// The item whose panel is shown; null until the first panel is chosen.
        /// </summary>
        private DataGridMenuItem activeItem = null;

        public MainForm()
        {
            InitializeComponent();

            ServiceItems = LoadServiceItems();

            menu.Items = new DataGridMenuItem[]
            {
                new DataGridMenuItem() { Text = "Mail Monitoring", Image = global::SharedResourcesAdmin.MailMonitor16x16, UserControlType = typeof(MailMonitoringUserControl) }
            };
        }

        #region Properties

        /// <summary>
        /// The data collection services that this console manages, from its own config's
        /// appSettings "Service Machine Name" and "Service Folder"; empty when neither is set.
        /// </summary>
        public List<ServiceItem> ServiceItems
        {
            get;
            private set;
        }

        /// <summary>
        /// The program's folder.
        /// </summary>
        public string InstallFolder
        {
            get
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Opens the .config file at the given path (not the config of an exe at that path).
        /// </summary>
        public static Configuration OpenExeConfiguration(string path)
        {
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = path;

            return ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
        }

        private static List<ServiceItem> LoadServiceItems()
        {
            List<ServiceItem> serviceItems = new List<ServiceItem>();

            Configuration configuration = OpenExeConfiguration(Assembly.GetExecutingAssembly().Location + ".config");
            KeyValueConfigurationElement machineName = configuration.AppSettings.Settings["Service Machine Name"];
            KeyValueConfigurationElement serviceFolder = configuration.AppSettings.Settings["Service Folder"];

            if ((machineName != null && !string.IsNullOrEmpty(machineName.Value)) || (serviceFolder != null && !string.IsNullOrEmpty(serviceFolder.Value)))
            {
                serviceItems.Add(new ServiceItem()
                {
                    MachineName = machineName == null ? "" : machineName.Value,
                    ServiceFolder = serviceFolder == null ? "" : serviceFolder.Value
                });
            }

            return serviceItems;
        }

        /// <summary>
        /// Shows the panel of the selected item, creating it once from its UserControlType. The
        /// panel being left is asked first: if it cancels, it stays and the menu goes back to it.
        /// </summary>
        private void ShowSelectedItem()
        {
            DataGridMenuItem item = menu.SelectedItem;

            // Nothing selected, a disabled item (the menu moves off it itself) or the panel
            // already shown: nothing to change.
            if (item == null || !item.Enabled || item == activeItem) { return; }

            if (activeItem != null)
            {
                CancelEventArgs args = new CancelEventArgs();
                activeItem.UserControl.OnUserControlClosing(args);

                if (args.Cancel)
                {
                    menu.SelectedItem = activeItem;
                    return;
                }

                activeItem.UserControl.RaiseControlDeactivatedEvent();
                activeItem.UserControl.Visible = false;
            }

            if (item.UserControl == null)
            {
                item.UserControl = (UserControlEx)Activator.CreateInstance(item.UserControlType, this);
                item.UserControl.Dock = DockStyle.Fill;
                item.UserControl.Visible = false;
                pnlContent.Controls.Add(item.UserControl);
            }

            activeItem = item;
            item.UserControl.Visible = true;
            item.UserControl.BringToFront();
        }

        #endregion

        #region Event Handlers

        private void MainForm_Load(object sender, EventArgs e)
        {
            menu.SelectRow(0);
            ShowSelectedItem();
        }

        private void menu_SelectionChanged(object sender, EventArgs e)
        {
            ShowSelectedItem();
        }

        #endregion
    }
}
