using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Data.ConnectionUI;
using Xunit;

namespace TeltaTia.Tests
{
    /// <summary>
    /// Answers every message box while it lives (a UI timer ticks inside the box's modal loop),
    /// recording its text.
    /// </summary>
    internal sealed class MessageBoxes : IDisposable
    {
        /// <summary>
        /// A Windows Forms timer ticks through the message loop, so it keeps firing inside a
        /// message box's modal loop on the UI thread. Each box is answered within about 50 ms.
        /// </summary>
        private readonly Timer timer = new Timer() { Interval = 50 };
        public readonly List<string> Texts = new List<string>();
        public DialogResult Answer = DialogResult.No;

        public MessageBoxes()
        {
            timer.Tick += (s, e) =>
            {
                // The box is found by its type name, which is not public. ToList copies the forms
                // first, so answering a box cannot change the collection being walked.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    // If the private field is not there, GetField returns null and the tick
                    // throws. The text is recorded before the answer, so Texts follows the order
                    // the boxes were shown.
                    Texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    // Setting DialogResult ends the box's modal loop and hands Answer to the code
                    // that showed it. A test may change Answer before the box appears.
                    box.DialogResult = Answer;
                }
            };
            timer.Start();
        }

        public void Dispose()
        {
            // Boxes shown after this are no longer answered and would block the test.
            timer.Dispose();
        }
    }

    /// <summary>
    /// The console's main window and its Mail Monitoring panel against the stand-in WMI, remote
    /// shell and Exchange server, with a service folder, agent list and console config of the test's own.
    /// </summary>
    public class ConsoleTests : IDisposable
    {
        private static readonly string bin = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own empty folder.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), "console-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This is the console's own exe config. The tests overwrite it, so the constructor saves
        /// it and Dispose writes it back.
        /// </summary>
        private readonly string service, agents, consoleConfig = typeof(MainForm).Assembly.Location + ".config";
        private readonly string savedConfig;
        private readonly MessageBoxes boxes = new MessageBoxes();
        private readonly List<Form> forms = new List<Form>();

        public ConsoleTests()
        {
            service = Path.Combine(work, "service");
            agents = Path.Combine(work, "agents.xml");
            Directory.CreateDirectory(service);
            // Tests add and remove agents in this copy, never in the one beside the binaries.
            File.Copy(Path.Combine(bin, "transport-agents.xml"), agents);
            // This must be read before ConsoleConfig below overwrites the file.
            savedConfig = File.ReadAllText(consoleConfig);
            Environment.SetEnvironmentVariable("TRANSPORT_AGENT_LIST", agents);
            Environment.SetEnvironmentVariable("EXCHANGE_SERVER_DATA", Path.Combine(work, "server.xml"));
            // These are the defaults every test starts from. This version picks
            // MailMonitor2010SP3.dll, which Installed and the install test rely on.
            Server("Version 14.3 (Build 123.4)", true, false);
            // The machine name matches the Name in the server row.
            ConsoleConfig("EXCH01", service);
            ServiceConfig();
        }

        public void Dispose()
        {
            forms.ForEach(f => f.Dispose());
            boxes.Dispose();
            File.WriteAllText(consoleConfig, savedConfig);
            // WMI_REPOSITORY is cleared too, since one test sets it.
            foreach (string variable in new[] { "TRANSPORT_AGENT_LIST", "EXCHANGE_SERVER_DATA", "WMI_REPOSITORY" })
                Environment.SetEnvironmentVariable(variable, null);
            Directory.Delete(work, true);
        }

        #region Helpers

        /// <summary>
        /// The stand-in data collection service's config, copied into the test's service folder.
        /// </summary>
        private void ServiceConfig()
        {
            // Deleting this file is how a test makes the service look absent.
            File.Copy(MailMonitorTests.RepoFile("stubs", "EXDataCollectionService", "EXDataCollectionService.exe.config"), Path.Combine(service, "EXDataCollectionService.exe.config"));
        }

        private void ConsoleConfig(string machine, string folder)
        {
            // Values go into the XML unescaped, so they must hold no quotes, ampersands or angle
            // brackets. Empty strings give a console with no service set.
            File.WriteAllText(consoleConfig, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>" +
                "<add key=\"Service Machine Name\" value=\"" + machine + "\" /><add key=\"Service Folder\" value=\"" + folder + "\" />" +
                "</appSettings></configuration>");
        }

        /// <summary>
        /// The stand-in Exchange server's Get-ExchangeServer row; the IsE1xOrLater flags are left
        /// out when null, as an Exchange 2007 server has none.
        /// </summary>
        private void Server(string version, bool? e14, bool? e15)
        {
            XElement server = new XElement("ExchangeServer");
            // Type is the value's runtime type, e.g. System.String or System.Boolean, so flags
            // must be passed as bool, not as text.
            Action<string, object> add = (name, value) => server.Add(new XElement("Property", new XAttribute("Name", name), new XAttribute("Type", value.GetType().FullName), value));
            add("Name", "EXCH01");
            add("Fqdn", "EXCH01.contoso.local");
            add("AdminDisplayVersion", version);
            add("Edition", "Standard");
            add("Site", "contoso.local/Configuration/Sites/Default");
            add("DistinguishedName", "CN=EXCH01,DC=contoso,DC=local");
            add("ServerRole", "Mailbox, HubTransport");
            // Null leaves the property out entirely, which is not the same as writing false.
            if (e14 != null) add("IsE14OrLater", e14.Value);
            if (e15 != null) add("IsE15OrLater", e15.Value);
            server.Save(Path.Combine(work, "server.xml"));
        }

        private XElement Agent(string identity)
        {
            // The file is read afresh each time to see what the console wrote. The result is null
            // when the agent is not listed, and SingleOrDefault throws if the identity is listed
            // twice.
            return XElement.Load(agents).Elements("TransportAgent").SingleOrDefault(a => (string)a.Attribute("Identity") == identity);
        }

        /// <summary>
        /// EssMailAgent as an install leaves it: the agent copied into the service folder and listed.
        /// </summary>
        private void Installed(bool enabled)
        {
            // This is the same place and name the install uses. It holds the 2010 SP3 add-in,
            // which the default server row selects.
            string dll = Path.Combine(service, "MailMonitor", "MailMonitor.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(dll));
            File.Copy(Path.Combine(bin, "MailMonitors", "MailMonitor2010SP3.dll"), dll);
            XElement list = XElement.Load(agents);
            // Enabled is written as "true" or "false", which the bool casts on Attribute read
            // back.
            list.Add(new XElement("TransportAgent", new XAttribute("Identity", "EssMailAgent"), new XAttribute("Enabled", enabled),
                new XAttribute("Priority", 4), new XAttribute("TransportAgentFactory", "TeltaTia.MailMonitor"), new XAttribute("AssemblyPath", dll)));
            list.Save(agents);
        }

        private MainForm Open()
        {
            MainForm form = new MainForm();
            forms.Add(form);
            // Show raises Load. The tests check the panel and the recorded boxes right after Open,
            // so its start-up work has run by then.
            form.Show();
            return form;
        }

        /// <summary>
        /// Only private instance fields declared on the owner's own runtime type are found, not
        /// those of a base class. A wrong name gives null and a NullReferenceException.
        /// </summary>
        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        private static MailMonitoringUserControl Panel(MainForm form)
        {
            // The Mail Monitoring panel sits behind the first menu item.
            return (MailMonitoringUserControl)form.menu.Items[0].UserControl;
        }

        private static string Buttons(MainForm form)
        {
            Button install = Field<Button>(Panel(form), "btnInstall"), enable = Field<Button>(Panel(form), "btnEnable");
            // The format is "install text/enable text", with "-" for a hidden button. For example,
            // "Uninstall/Disable" means an installed, enabled agent, and "-/-" means neither
            // button is offered.
            return (install.Visible ? install.Text : "-") + "/" + (enable.Visible ? enable.Text : "-");
        }

        private static void Click(MainForm form, string button)
        {
            Field<Button>(Panel(form), button).PerformClick();
        }

        #endregion

        [Theory]
        [InlineData("Version 8.1 (Build 240.6)", null, null, "MS Exchange ", "Version 8.1 (SP1-Build 240.6)", "MailMonitor2007SP1.dll")]
        [InlineData("Version 14.3 (Build 123.4)", true, false, "MS Exchange 2010 ", "Version 14.3 (SP3-Build 123.4)", "MailMonitor2010SP3.dll")]
        [InlineData("Version 15.0 (Build 847.32)", true, true, "MS Exchange 2013 ", "Version 15.0 (SP1-Build 847.32)", "MailMonitor2013SP1.dll")]
        public void PanelDetectsExchangeVersionAndPicksAddIn(string version, bool? e14, bool? e15, string product, string shown, string file)
        {
            Server(version, e14, e15);

            MainForm form = Open();

            Assert.Equal("Mail Monitoring", form.menu.Items[0].Text);
            // The menu icon has to be 16 pixels wide.
            Assert.Equal(16, form.menu.Items[0].Image.Width);
            string text = Field<TextBox>(Panel(form), "txtExchangeVersion").Text;
            // Rows without the flags get a product text with no year.
            Assert.StartsWith(product, text);
            Assert.EndsWith(shown, text);
            // Backslashes become slashes so GetFileName also splits the path where the separator
            // is '/'.
            Assert.Equal(file, Path.GetFileName(Field<string>(Panel(form), "MailMonitorFile").Replace('\\', '/')));
            Assert.Equal("Install/-", Buttons(form));
            // Detecting the version must raise no message box.
            Assert.Empty(boxes.Texts);
        }

        [Fact]
        public void PanelReadsVersionNumberWhateverTheCulture()
        {
            CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // de-DE writes decimals with a comma, so reading "14.3" with the current culture would
            // go wrong. The default server must still pick the 2010 SP3 add-in.
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                MainForm form = Open();

                Assert.Equal("MailMonitor2010SP3.dll", Path.GetFileName(Field<string>(Panel(form), "MailMonitorFile").Replace('\\', '/')));
            }
            finally
            {
                // Restored in finally so later code on this thread does not inherit de-DE.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void PanelTellsExchange2003ToBeInstalledByHand()
        {
            // This starts from the shipped repository and adds an Exchange_Server instance with a
            // 6.5 version under root\MicrosoftExchangeV2.
            XElement repository = XElement.Load(Path.Combine(bin, "wmi-repository.xml"));
            repository.Add(XElement.Parse("<namespace path=\"root\\MicrosoftExchangeV2\"><instance class=\"Exchange_Server\">" +
                "<property name=\"ExchangeVersion\">Version 6.5 (Build 7638.2: Service Pack 2)</property><property name=\"Name\">EXCH01</property></instance></namespace>"));
            repository.Save(Path.Combine(work, "wmi.xml"));
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.Combine(work, "wmi.xml"));

            MainForm form = Open();

            // The expected text is the instructions, then "2003", then the version with "SP2-" put
            // before the build.
            Assert.Equal("Please, contact Fabrikam support for further instructions.  MS Exchange 2003 needs to be manually installed. 2003 Version 6.5 (SP2-Build 7638.2: Service Pack 2)",
                Field<TextBox>(Panel(form), "txtMessages").Text);
            // Such a server is offered neither install nor enable.
            Assert.Equal("-/-", Buttons(form));
        }

        [Theory]
        [InlineData(false, "Main Service has not been initialized.")]
        [InlineData(true, "Please, install the service first!")]
        public void PanelOffersRetryUntilServiceIsThere(bool serviceSet, string message)
        {
            // Without the service's config, the panel offers Retry and shows a box at once.
            File.Delete(Path.Combine(service, "EXDataCollectionService.exe.config"));
            // An empty machine and folder give the other message.
            if (!serviceSet) ConsoleConfig("", "");

            MainForm form = Open();

            Assert.Equal(new[] { message }, boxes.Texts);
            Assert.Equal("Retry/-", Buttons(form));

            // Restoring the file is enough only while the console config names the service. With
            // it blank, Retry stays and a second box is shown.
            ServiceConfig();
            Click(form, "btnInstall");

            Assert.Equal(serviceSet ? "Install/-" : "Retry/-", Buttons(form));
            Assert.Equal(serviceSet ? 1 : 2, boxes.Texts.Count);
        }

        [Theory]
        [InlineData("Version 14.3 (Build 123.4)", "MailMonitor2010SP3.dll' cannot be found.")]
        [InlineData("Version 15.1 (Build 225.42)", "Unhandled Exchange Version: 2013 Version 15.1 (Build 225.42)")]
        public void PanelTellsWhenNoAddInFits(string version, string message)
        {
            // Both flags are set. At 14.3 the panel still looks for the 2010 SP3 file, while 15.1
            // has no add-in at all.
            Server(version, true, true);
            string addIn = Path.Combine(bin, "MailMonitors", "MailMonitor2010SP3.dll");
            // This changes the shared bin folder, so the finally below must put the file back or
            // later tests lose the add-in.
            File.Move(addIn, addIn + ".away");
            try
            {
                MainForm form = Open();

                // EndsWith is used because the message starts with the full path of the missing
                // file.
                Assert.EndsWith(message, Field<TextBox>(Panel(form), "txtMessages").Text);
                Assert.Equal("-/-", Buttons(form));
            }
            finally
            {
                File.Move(addIn + ".away", addIn);
            }
        }

        [Fact]
        public void InstallCopiesAgentWritesItsConfigAndEnablesIt()
        {
            MainForm form = Open();

            Click(form, "btnInstall");

            string home = Path.Combine(service, "MailMonitor");
            Assert.Equal(File.ReadAllBytes(Path.Combine(bin, "MailMonitors", "MailMonitor2010SP3.dll")), File.ReadAllBytes(Path.Combine(home, "MailMonitor.dll")));
            Configuration config = MainForm.OpenExeConfiguration(Path.Combine(home, "MailMonitor.dll.config"));
            Assert.Contains("Initial Catalog=MSESEmailMonitor;", config.AppSettings.Settings["SQL Connection String"].Value);
            // The offline directory ends in a separator and is the Temp folder under the agent's
            // folder, which the install also creates.
            Assert.Equal(Path.Combine(service, "MailMonitor\\Temp\\"), config.AppSettings.Settings["Offline Directory"].Value);
            Assert.True(Directory.Exists(Path.Combine(home, "Temp")));
            XElement agent = Agent("EssMailAgent");
            Assert.True((bool)agent.Attribute("Enabled"));
            Assert.Equal("TeltaTia.MailMonitor", (string)agent.Attribute("TransportAgentFactory"));
            Assert.Equal("Uninstall/Disable", Buttons(form));
            // StartsWith is used because the box text goes on after this sentence.
            Assert.Contains(boxes.Texts, t => t.StartsWith("The Mail Monitoring Agent is been installed."));
        }

        [Fact]
        public void CmdLetThatThrowsStillClosesItsRemoteSession()
        {
            // The agent is already listed, so installing it again under the same name makes the
            // cmdlet throw.
            Installed(true);
            Dictionary<string, object> parameters = new Dictionary<string, object>
            {
                { "Name", "EssMailAgent" }, { "TransportAgentFactory", "TeltaTia.MailMonitor" }, { "AssemblyPath", Path.Combine(service, "MailMonitor", "MailMonitor.dll") }
            };

            Assert.Throws<RuntimeException>(() => MailMonitoringUserControl.ExecuteCmdLet("EXCH01", false, false, "Install-TransportAgent", parameters));

            // The remote session lives in a static field shared by every call. It must be null
            // again even when the cmdlet threw.
            Assert.Null(typeof(MailMonitoringUserControl).GetField("powershell", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        }

        [Fact]
        public void DisableAndEnableChangeAgentStateKeptBetweenRuns()
        {
            Installed(true);
            MainForm form = Open();
            Assert.Equal("Uninstall/Disable", Buttons(form));

            Click(form, "btnEnable");

            // Disable writes Enabled="false" into the agent list itself.
            Assert.False((bool)Agent("EssMailAgent").Attribute("Enabled"));
            Assert.Equal("Uninstall/Enable", Buttons(form));
            Assert.StartsWith("The Mail Monitoring Agent has been disabled. Please, Restart", boxes.Texts.Last());

            // A fresh form reads the state back from the list.
            form = Open();
            Assert.Equal("Uninstall/Enable", Buttons(form));
            // The next boxes get Yes, which takes the restart path.
            boxes.Answer = DialogResult.Yes;

            Click(form, "btnEnable");

            Assert.True((bool)Agent("EssMailAgent").Attribute("Enabled"));
            Assert.Equal("Uninstall/Disable", Buttons(form));
            // Yes restarts the stand-in transport service, which loads the enabled agent again.
            Assert.StartsWith("Please, wait a few minutes", boxes.Texts[boxes.Texts.Count - 2]);
            Assert.Equal("The Mail Monitoring Agent has been enabled.", boxes.Texts.Last());
        }

        [Fact]
        public void UninstallRemovesAgent()
        {
            // The agent is disabled here, so uninstall is checked on an agent that is not enabled.
            Installed(false);
            MainForm form = Open();

            // For an installed agent this button reads Uninstall.
            Click(form, "btnInstall");

            Assert.Null(Agent("EssMailAgent"));
            // Only the three agents of the copied list remain.
            Assert.Equal(3, XElement.Load(agents).Elements().Count());
            Assert.Equal("Install/-", Buttons(form));
        }

        #region Main window

        /// <summary>
        /// Counts closings and deactivations. CancelClosing makes the panel refuse to close, so the
        /// menu must keep it.
        /// </summary>
        private class TestPanel : UserControlEx
        {
            public bool CancelClosing;
            public int Closings, Deactivations;

            public TestPanel(MainForm mainForm) : base(mainForm)
            {
                ControlDeactivated += (s, e) => Deactivations++;
            }

            public override void OnUserControlClosing(CancelEventArgs e)
            {
                Closings++;
                e.Cancel = CancelClosing;
            }
        }

        [Fact]
        public void MenuSwitchesPanelsAndKeepsOneWhoseClosingIsCancelled()
        {
            // Built by hand rather than with Open, since the items have to be set before Show.
            MainForm form = new MainForm();
            forms.Add(form);
            DataGridMenuItem first = new DataGridMenuItem() { Text = "First", UserControlType = typeof(TestPanel) };
            DataGridMenuItem second = new DataGridMenuItem() { Text = "Second", UserControlType = typeof(TestPanel) };
            form.menu.Items = new[] { first, second };
            form.Show();
            TestPanel one = (TestPanel)first.UserControl;
            Assert.Same(form, one.MainForm);
            Assert.True(one.Visible);

            form.menu.SelectRow(1);

            TestPanel two = (TestPanel)second.UserControl;
            Assert.True(two.Visible && !one.Visible);
            // Leaving a panel closes it once and raises ControlDeactivated once.
            Assert.Equal(1, one.Closings);
            Assert.Equal(1, one.Deactivations);

            two.CancelClosing = true;
            // two refuses to close, so the menu stays on it and does not deactivate it.
            form.menu.SelectRow(0);

            Assert.True(two.Visible && !one.Visible);
            Assert.Same(second, form.menu.SelectedItem);
            Assert.Equal(0, two.Deactivations);

            two.CancelClosing = false;
            form.menu.SelectRow(0);

            Assert.True(one.Visible && !two.Visible);
            // Coming back reuses the panel made the first time rather than a new one.
            Assert.Same(one, first.UserControl);
            Assert.Equal(1, two.Deactivations);
        }

        [Fact]
        public void MenuGreysDisabledRowsAndFallsBackToEnabledOne()
        {
            Form host = new Form();
            forms.Add(host);
            MenuDataGridView menu = new MenuDataGridView() { AllowUserToAddRows = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
            host.Controls.Add(menu);
            host.Show();
            menu.Items = new[] { false, true, true }.Select((e, i) => new DataGridMenuItem() { Text = "Item " + i, Enabled = e }).ToArray();

            // Disabled rows are grey. Enabled ones keep Color.Empty and so inherit the grid's
            // colour.
            Assert.Equal(System.Drawing.Color.Gray, menu.Rows[0].DefaultCellStyle.ForeColor);
            Assert.Equal(System.Drawing.Color.Empty, menu.Rows[1].DefaultCellStyle.ForeColor);

            // Selecting a disabled row goes back to the row left...
            menu.ClearSelection();
            // Stands for the row the user came from.
            menu.PrevSelectedRow = menu.Rows[2];
            menu.Rows[0].Selected = true;
            Assert.Equal("Item 2", menu.SelectedItem.Text);

            // ...or, with none (SelectRow clears the selection first), to the first enabled row.
            menu.SelectRow(0);
            Assert.Equal("Item 1", menu.SelectedItem.Text);

            // With multi-select on, the grid's default, the disabled row does not stay selected.
            menu.MultiSelect = true;
            menu.SelectRow(0);
            Assert.Equal(new[] { "Item 1" }, menu.SelectedRows.Cast<DataGridViewRow>().Select(r => ((DataGridMenuItem)r.DataBoundItem).Text));
        }

        #endregion
    }

    /// <summary>
    /// The rules the panel rests on, and the data-connection helper.
    /// </summary>
    public class ConsoleRuleTests
    {
        /// <summary>
        /// Takes name/value pairs. An odd count throws IndexOutOfRangeException on the missing
        /// value.
        /// </summary>
        private static PSObject Row(params object[] nameValues)
        {
            PSObject row = new PSObject();
            for (int i = 0; i < nameValues.Length; i += 2)
                row.Properties.Add(new PSNoteProperty((string)nameValues[i], nameValues[i + 1]));
            return row;
        }

        [Fact]
        public void TableTakesColumnTypesFromFirstRow()
        {
            Collection<PSObject> results = new Collection<PSObject>
            {
                Row("DisplayName", "a", "ItemCount", 5, "Nested", new PSObject("x"), "Missing", null, "IsValid", true),
                Row("DisplayName", "b", "ItemCount", 6, "Nested", new PSObject("y"), "Missing", "m", "IsValid", false)
            };

            DataTable dt = MailMonitoringUserControl.GetDataTableFromPSObjects(results, "Get-Mailbox", false, true);

            // Types come from the first row. A nested PSObject and a null both give String, so "y"
            // and "m" in the second row fit.
            Assert.Equal(new[] { "Display Name:String", "Item Count:Int32", "Nested:String", "Missing:String", "Is Valid:Boolean" },
                dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName + ":" + c.DataType.Name));
            Assert.Equal(new object[] { "b", 6, "y", "m", false }, dt.Rows[1].ItemArray);
            // The call empties the collection it is given, so callers cannot read the rows again.
            Assert.Empty(results);
            // No rows gives null, not an empty table.
            Assert.Null(MailMonitoringUserControl.GetDataTableFromPSObjects(new Collection<PSObject>(), "Get-Mailbox", false, false));
        }

        [Fact]
        public void TableFallsBackToStringsWhenRowTypesDiffer()
        {
            Collection<PSObject> results = new Collection<PSObject> { Row("Name", "a", "Count", 5), Row("Name", "b", "Count", "many") };

            DataTable dt = MailMonitoringUserControl.GetDataTableFromPSObjects(results, "Get-Thing", false, false);

            Assert.All(dt.Columns.Cast<DataColumn>(), c => Assert.Equal(typeof(string), c.DataType));
            // Once Count falls back to String, 5 and "many" both end up as text.
            Assert.Equal(new[] { "5", "many" }, dt.Rows.Cast<DataRow>().Select(r => (string)r["Count"]));

            // A row that fails with text columns too, here one with more properties than the
            // first, is thrown rather than retried forever.
            Collection<PSObject> longer = new Collection<PSObject> { Row("Name", "a"), Row("Name", "b", "Extra", "x") };
            Exception thrown = null;
            // Runs on a background thread with a five-second Join, so an endless retry fails the
            // test instead of hanging the run.
            System.Threading.Thread mapping = new System.Threading.Thread(() => thrown = Record.Exception(() => MailMonitoringUserControl.GetDataTableFromPSObjects(longer, "Get-Thing", false, false))) { IsBackground = true };
            mapping.Start();
            Assert.True(mapping.Join(5000));
            Assert.IsType<IndexOutOfRangeException>(thrown);
        }

        [Theory]
        [InlineData(true, "Total Item Size (MBs)", 2048.0)]
        [InlineData(false, "TotalItemSize", 2147483648.0)]
        public void RemotingTableConvertsSizesAndKeepsValueTypes(bool normalize, string sizeColumn, double size)
        {
            Collection<PSObject> results = new Collection<PSObject>
            {
                Row("TotalItemSize", "2 GB (2,147,483,648 bytes)", "ProhibitSendQuota", "Unlimited", "ItemCount", 10, "Database", new Version(1, 0))
            };

            DataTable dt = MailMonitoringUserControl.GetDataTableFromPSObjects(results, "Get-MailboxStatistics", true, normalize);

            // "2 GB (2,147,483,648 bytes)" is read from its byte count. It stays 2147483648 bytes,
            // or becomes 2147483648 / 1048576 = 2048 under "(MBs)" when names are normalised.
            Assert.Equal(size, dt.Rows[0][sizeColumn]);
            // The "Unlimited" quota becomes DBNull.
            Assert.Equal(DBNull.Value, dt.Rows[0][1]);
            Assert.Equal(typeof(int), dt.Columns[2].DataType);
            // A Version becomes its text "1.0", while the int column keeps Int32.
            Assert.Equal("1.0", dt.Rows[0][3]);
        }

        [Theory]
        [InlineData("TotalItemSize", "Total Item Size")]
        [InlineData("MailboxGUID", "Mailbox GUID")]
        [InlineData("  already   spaced ", "already spaced")]
        public void SeparateWordsByCapitalLetters(string text, string expected)
        {
            Assert.Equal(expected, MailMonitoringUserControl.SeparateWordsByCapitalLetters(text));
        }

        [Fact]
        public void ErrorInfoListsMessagesThenOuterStackTrace()
        {
            Exception thrown;
            try
            {
                // Thrown rather than just built, so StackTrace is set.
                throw new InvalidOperationException("outer", new Exception("middle", new Exception("inner")));
            }
            catch (Exception ex)
            {
                thrown = ex;
            }
            string nl = Environment.NewLine;

            Assert.Equal("", MailMonitoringUserControl.GetErrorInfo(null));
            Assert.Equal(nl + "plain", MailMonitoringUserControl.GetErrorInfo(new Exception("plain")));
            // Each message starts on a new line, outer to inner, followed by the stack trace of
            // the outermost exception only. Null gives "".
            Assert.Equal(nl + "outer" + nl + "middle" + nl + "inner" + nl + thrown.StackTrace, MailMonitoringUserControl.GetErrorInfo(thrown));
        }

        [Fact]
        public void SqlDialogOffersOnlySqlServerPreselected()
        {
            DataConnectionDialog dialog = DataConnectionDialogHelper.SqlDataConnectionDialog();

            Assert.Equal(new[] { DataSource.SqlDataSource }, dialog.DataSources);
            Assert.Same(DataSource.SqlDataSource, dialog.SelectedDataSource);
            Assert.Same(DataProvider.SqlDataProvider, dialog.SelectedDataProvider);
        }

        [Fact]
        public void LoadConfigurationAddsSourcesThenUnspecifiedWithItsProviders()
        {
            DataConnectionDialog dialog = new DataConnectionDialog();

            DataConnectionDialogHelper.LoadConfiguration(dialog);

            // The named sources come in this order, with Unspecified last, and its providers
            // follow.
            Assert.Equal(new[] { DataSource.SqlDataSource, DataSource.SqlFileDataSource, DataSource.OracleDataSource, DataSource.AccessDataSource, DataSource.OdbcDataSource, dialog.UnspecifiedDataSource },
                dialog.DataSources);
            Assert.Equal(new[] { DataProvider.SqlDataProvider, DataProvider.OracleDataProvider, DataProvider.OleDBDataProvider, DataProvider.OdbcDataProvider },
                dialog.UnspecifiedDataSource.Providers);
        }
    }
}
