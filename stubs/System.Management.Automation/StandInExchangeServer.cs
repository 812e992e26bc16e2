// Stand-in for the Exchange server behind the Exchange remote shell, and for the local shell that
// restarts its transport service: a plain server behind the stand-in System.Management.Automation.
// Its data: exchange-server.xml (swapped by EXCHANGE_SERVER_DATA) and transport-agents.xml
// (swapped by TRANSPORT_AGENT_LIST), both beside this assembly.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Exchange.Data.Transport.Smtp;

namespace System.Management.Automation
{
    /// <summary>
    /// The Exchange server that a remote runspace reaches: Get-ExchangeServer reads its data file;
    /// the transport-agent cmdlets work on its agent list, kept in a file so it lasts between runs.
    /// </summary>
    internal sealed class StandInExchangeServer
    {
        internal const string ShellUri = "http://schemas.microsoft.com/powershell/Microsoft.Exchange";

        private readonly XElement server;

        private StandInExchangeServer(XElement server)
        {
            this.server = server;
        }

        internal static string DataFile
        {
            get { return DataPath("EXCHANGE_SERVER_DATA", "exchange-server.xml"); }
        }

        internal static string AgentListFile
        {
            get { return DataPath("TRANSPORT_AGENT_LIST", "transport-agents.xml"); }
        }

        private static string DataPath(string variable, string fileName)
        {
            string path = Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrEmpty(path) ? Path.Combine(Path.GetDirectoryName(typeof(StandInExchangeServer).Assembly.Location), fileName) : path;
        }

        /// <summary>
        /// The server answers for its Name and its Fqdn (ignoring case); any other host gives null.
        /// </summary>
        internal static StandInExchangeServer Connect(string host)
        {
            XElement server = XElement.Load(DataFile);
            foreach (string name in new[] { "Name", "Fqdn" })
            {
                XElement property = server.Elements("Property").FirstOrDefault(p => (string)p.Attribute("Name") == name);
                if (property != null && string.Equals(property.Value, host, StringComparison.OrdinalIgnoreCase))
                    return new StandInExchangeServer(server);
            }

            return null;
        }

        internal List<PSObject> Invoke(Command command, List<PSObject> input)
        {
            Dictionary<string, object> parameters = Bind(command);
            switch (command.CommandText)
            {
                case "Get-ExchangeServer":
                    return new List<PSObject> { GetExchangeServer() };
                case "Get-TransportAgent":
                    return LoadAgents().Elements("TransportAgent").Select(AgentObject).ToList();
                case "Install-TransportAgent":
                    InstallTransportAgent((string)Required(parameters, "Name"), (string)Required(parameters, "TransportAgentFactory"), (string)Required(parameters, "AssemblyPath"));
                    return new List<PSObject>();
                case "Enable-TransportAgent":
                case "Disable-TransportAgent":
                    SetEnabled((string)Required(parameters, "Identity"), command.CommandText == "Enable-TransportAgent");
                    return new List<PSObject>();
                case "Uninstall-TransportAgent":
                    UninstallTransportAgent((string)Required(parameters, "Identity"));
                    return new List<PSObject>();
                default:
                    throw new CommandNotFoundException(command.CommandText);
            }
        }

        /// <summary>
        /// Named parameters by name (a leading dash is dropped); Confirm is taken and not asked.
        /// </summary>
        private static Dictionary<string, object> Bind(Command command)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (CommandParameter parameter in command.Parameters)
            {
                if (string.IsNullOrEmpty(parameter.Name))
                    throw new ParameterBindingException("A positional parameter cannot be found that accepts argument '" + parameter.Value + "'.");

                parameters[parameter.Name.TrimStart('-')] = parameter.Value;
            }

            return parameters;
        }

        private static object Required(Dictionary<string, object> parameters, string name)
        {
            object value;
            if (!parameters.TryGetValue(name, out value) || value == null || value.ToString() == "")
                throw new ParameterBindingException("Cannot bind argument to parameter '" + name + "' because it is null or empty.");

            return value.ToString();
        }

        /// <summary>
        /// One object with the data file's properties, in their order, typed as the file says.
        /// </summary>
        private PSObject GetExchangeServer()
        {
            PSObject result = new PSObject();
            foreach (XElement property in server.Elements("Property"))
            {
                Type type = Type.GetType((string)property.Attribute("Type") ?? "System.String", true);
                result.Properties.Add(new PSNoteProperty((string)property.Attribute("Name"), Convert.ChangeType(property.Value, type, CultureInfo.InvariantCulture)));
            }

            return result;
        }

        #region Transport agents

        /// <summary>
        /// The list's root element; its document keeps the file's comments when it is saved.
        /// </summary>
        private static XElement LoadAgents()
        {
            return (File.Exists(AgentListFile) ? XDocument.Load(AgentListFile) : new XDocument(new XElement("TransportAgents"))).Root;
        }

        /// <summary>
        /// The agent of that identity (ignoring case), or null.
        /// </summary>
        private static XElement AgentOrNull(XElement agents, string identity)
        {
            return agents.Elements("TransportAgent").FirstOrDefault(a => string.Equals((string)a.Attribute("Identity"), identity, StringComparison.OrdinalIgnoreCase));
        }

        private static XElement FindAgent(XElement agents, string identity)
        {
            XElement agent = AgentOrNull(agents, identity);
            if (agent == null)
                throw new RuntimeException("Failed to find transport agent \"" + identity + "\".");

            return agent;
        }

        private static PSObject AgentObject(XElement agent)
        {
            PSObject result = new PSObject();
            result.Properties.Add(new PSNoteProperty("Identity", (string)agent.Attribute("Identity")));
            result.Properties.Add(new PSNoteProperty("Enabled", (bool)agent.Attribute("Enabled")));
            result.Properties.Add(new PSNoteProperty("Priority", (int)agent.Attribute("Priority")));
            result.Properties.Add(new PSNoteProperty("TransportAgentFactory", (string)agent.Attribute("TransportAgentFactory")));
            result.Properties.Add(new PSNoteProperty("AssemblyPath", (string)agent.Attribute("AssemblyPath")));
            return result;
        }

        /// <summary>
        /// The agent is checked as the transport service would load it, then added disabled at
        /// the lowest priority.
        /// </summary>
        private static void InstallTransportAgent(string name, string factory, string assemblyPath)
        {
            XElement agents = LoadAgents();
            if (AgentOrNull(agents, name) != null)
                throw new RuntimeException("Transport agent \"" + name + "\" already exists.");

            LoadAgentFactory(assemblyPath, factory);

            agents.Add(new XElement("TransportAgent",
                new XAttribute("Identity", name),
                new XAttribute("Enabled", false),
                new XAttribute("Priority", agents.Elements("TransportAgent").Count() + 1),
                new XAttribute("TransportAgentFactory", factory),
                new XAttribute("AssemblyPath", assemblyPath)));
            agents.Document.Save(AgentListFile);
        }

        private static void SetEnabled(string identity, bool enabled)
        {
            XElement agents = LoadAgents();
            FindAgent(agents, identity).SetAttributeValue("Enabled", enabled);
            agents.Document.Save(AgentListFile);
        }

        /// <summary>
        /// The agents after the removed one move up one priority.
        /// </summary>
        private static void UninstallTransportAgent(string identity)
        {
            XElement agents = LoadAgents();
            FindAgent(agents, identity).Remove();

            int priority = 1;
            foreach (XElement agent in agents.Elements("TransportAgent"))
                agent.SetAttributeValue("Priority", priority++);

            agents.Document.Save(AgentListFile);
        }

        /// <summary>
        /// Loads the assembly from its path and creates the named factory, which must be an SMTP
        /// receive agent factory.
        /// </summary>
        private static void LoadAgentFactory(string assemblyPath, string factory)
        {
            if (!File.Exists(assemblyPath))
                throw new RuntimeException("The agent assembly \"" + assemblyPath + "\" cannot be found.");

            Type type;
            try
            {
                type = Assembly.LoadFrom(assemblyPath).GetType(factory, false);
            }
            catch (Exception ex)
            {
                throw new RuntimeException("The agent assembly \"" + assemblyPath + "\" cannot be loaded: " + ex.Message);
            }

            if (type == null || type.IsAbstract || !typeof(SmtpReceiveAgentFactory).IsAssignableFrom(type))
                throw new RuntimeException("The type \"" + factory + "\" in \"" + assemblyPath + "\" is not a transport agent factory.");

            Activator.CreateInstance(type);
        }

        /// <summary>
        /// The transport service starts again: every enabled agent with an assembly of its own is
        /// loaded again; one that cannot be loaded stops the start.
        /// </summary>
        internal static void RestartTransportService()
        {
            foreach (XElement agent in LoadAgents().Elements("TransportAgent"))
            {
                if ((bool)agent.Attribute("Enabled") && agent.Attribute("AssemblyPath") != null)
                {
                    try
                    {
                        LoadAgentFactory((string)agent.Attribute("AssemblyPath"), (string)agent.Attribute("TransportAgentFactory"));
                    }
                    catch (RuntimeException ex)
                    {
                        throw new RuntimeException("Service 'Microsoft Exchange Transport (MSExchangeTransport)' cannot be started: " + ex.Message);
                    }
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// The shell of a local runspace: Restart-Service for the Exchange transport service only,
    /// and Out-String.
    /// </summary>
    internal static class StandInLocalShell
    {
        internal static List<PSObject> Invoke(Command command, List<PSObject> input)
        {
            List<string> words = command.IsScript
                ? command.CommandText.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList()
                : new List<string> { command.CommandText };
            if (words.Count == 0) return input;

            switch (words[0].ToLowerInvariant())
            {
                case "restart-service":
                    if (words.Count != 3 || !(words[1].Equals("-InputObject", StringComparison.OrdinalIgnoreCase) || words[1].Equals("-Name", StringComparison.OrdinalIgnoreCase)))
                        throw new ParameterBindingException("Restart-Service takes one service, as -InputObject or -Name.");
                    if (!words[2].Equals("MSExchangeTransport", StringComparison.OrdinalIgnoreCase))
                        throw new RuntimeException("Cannot find any service with service name '" + words[2] + "'.");

                    StandInExchangeServer.RestartTransportService();
                    return new List<PSObject>();
                case "out-string":
                    if (input.Count == 0) return new List<PSObject>();
                    return new List<PSObject> { new PSObject(string.Join(Environment.NewLine, input.Select(o => o.ToString())) + Environment.NewLine) };
                default:
                    throw new CommandNotFoundException(words[0]);
            }
        }
    }
}
