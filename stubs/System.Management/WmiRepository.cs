// Stand-in for the WMI service (not Microsoft's code): an in-memory repository loaded from
// wmi-repository.xml (or the file named by the WMI_REPOSITORY environment variable) that answers
// connections, WQL queries and the cluster methods that TeltaTia calls.

using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    /// <summary>
    /// The machines, namespaces and instances that the stand-in WMI answers for.
    /// </summary>
    internal sealed class WmiRepository
    {
        #region member variables

        private static readonly object SyncCurrent = new object();
        private static WmiRepository _current;
        private static string _currentFile;

        /// <summary>
        /// SELECT * or a property list FROM a class, with an optional WHERE prop = 'value' or
        /// "value"; the value runs to the last matching quote.
        /// </summary>
        private static readonly Regex Wql = new Regex(
            @"^\s*SELECT\s+(?<props>\*|\w+(\s*,\s*\w+)*)\s+FROM\s+(?<class>\w+)" +
            @"(\s+WHERE\s+(?<prop>\w+)\s*=\s*(?<q>['""])(?<value>.*)\k<q>)?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>
        /// Reference properties: their values are object paths such as MSCluster_Resource.Name="Disk Q:".
        /// </summary>
        private static readonly HashSet<string> ReferenceProperties = new HashSet<string>(
            new[] { "GroupComponent", "PartComponent", "Antecedent", "Dependent" }, StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, Type> CimTypes = new Dictionary<string, Type>
        {
            { "string", typeof(string) }, { "uint16", typeof(UInt16) }, { "uint32", typeof(UInt32) },
            { "sint32", typeof(Int32) }, { "boolean", typeof(bool) },
        };

        /// <summary>
        /// EventObjectType of the cluster events, as TeltaTia's ObjectTypeEvent numbers them.
        /// </summary>
        private const UInt32 EventTypeGroup = 3;
        private const UInt32 EventTypeResource = 4;

        /// <summary>
        /// State values of groups and resources.
        /// </summary>
        private const UInt32 StateOnline = 0;
        private const UInt32 StateOffline = 1;

        private readonly object _sync = new object();
        private readonly List<ManagementEventWatcher> _watchers = new List<ManagementEventWatcher>();
        private readonly HashSet<string> _machines = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<ManagementBaseObject>> _namespaces =
            new Dictionary<string, List<ManagementBaseObject>>(StringComparer.OrdinalIgnoreCase);

        #endregion

        #region constructors

        private WmiRepository(XDocument document)
        {
            foreach (XElement machine in document.Root.Elements("machine"))
            {
                _machines.Add((string)machine.Attribute("name"));
            }
            foreach (XElement ns in document.Root.Elements("namespace"))
            {
                List<ManagementBaseObject> instances = new List<ManagementBaseObject>();
                foreach (XElement instance in ns.Elements("instance"))
                {
                    instances.Add(ReadObject(instance));
                }
                _namespaces[NormalizeNamespace((string)ns.Attribute("path"))] = instances;
            }
        }

        #endregion

        #region properties

        /// <summary>
        /// The repository of the file named by WMI_REPOSITORY, or else of wmi-repository.xml beside
        /// this assembly; the file is read again whenever that name changes.
        /// </summary>
        internal static WmiRepository Current
        {
            get
            {
                lock (SyncCurrent)
                {
                    string file = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
                    if (string.IsNullOrEmpty(file))
                    {
                        file = Path.Combine(Path.GetDirectoryName(typeof(WmiRepository).Assembly.Location), "wmi-repository.xml");
                    }
                    if (_current == null || file != _currentFile)
                    {
                        _current = new WmiRepository(XDocument.Load(file));
                        _currentFile = file;
                    }
                    return _current;
                }
            }
        }

        #endregion

        #region methods

        /// <summary>
        /// Checks a scope path (\\machine\namespace or a relative namespace) and returns its
        /// namespace.
        /// </summary>
        /// <exception cref="ManagementException">The machine is not answered or the namespace does not exist.</exception>
        internal string Connect(string path)
        {
            string ns = path.Replace('/', '\\');
            if (ns.StartsWith(@"\\"))
            {
                int end = ns.IndexOf('\\', 2);
                string machine = end < 0 ? ns.Substring(2) : ns.Substring(2, end - 2);
                ns = end < 0 ? string.Empty : ns.Substring(end + 1);
                // A dotted name (host.domain) answers when its host part is listed.
                if (machine != "." && !string.Equals(machine, "localhost", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                    && !_machines.Contains(machine) && !_machines.Contains(machine.Split('.')[0]))
                {
                    throw new ManagementException("The RPC server is unavailable. (" + machine + ")");
                }
            }
            ns = NormalizeNamespace(ns);
            if (!_namespaces.ContainsKey(ns))
            {
                throw new ManagementException("Invalid namespace " + ns);
            }
            return ns;
        }

        /// <summary>
        /// Copies of the instances of a class in a namespace. The __namespace instances are the
        /// child namespaces of the repository.
        /// </summary>
        internal List<ManagementObject> GetInstances(string ns, string className)
        {
            List<ManagementObject> result = new List<ManagementObject>();
            lock (_sync)
            {
                foreach (ManagementBaseObject stored in Instances(ns, className))
                {
                    result.Add(new ManagementObject(this, ns, stored, null));
                }
            }
            return result;
        }

        /// <summary>
        /// Runs a WQL SELECT and returns copies of the matching instances.
        /// </summary>
        /// <exception cref="ManagementException">The query is not one the stand-in understands.</exception>
        internal List<ManagementObject> ExecQuery(string ns, string query)
        {
            Match match = Wql.Match(query);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query: " + query);
            }

            string[] select = null;
            if (match.Groups["props"].Value != "*")
            {
                select = match.Groups["props"].Value.Split(',');
                for (int i = 0; i < select.Length; i++)
                {
                    select[i] = select[i].Trim();
                }
            }
            string property = match.Groups["prop"].Success ? match.Groups["prop"].Value : null;
            string value = property != null ? Unescape(match.Groups["value"].Value) : null;

            List<ManagementObject> result = new List<ManagementObject>();
            lock (_sync)
            {
                foreach (ManagementBaseObject stored in Instances(ns, match.Groups["class"].Value))
                {
                    if (property == null || Matches(stored, property, value))
                    {
                        result.Add(new ManagementObject(this, ns, stored, select));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Runs a cluster method on a stored instance (null for a method of the class itself) and
        /// raises the cluster event of the change.
        /// </summary>
        /// <exception cref="ManagementException">The method, the instance or an object it names does not exist.</exception>
        internal void InvokeMethod(string ns, string className, ManagementBaseObject target, string method, ManagementBaseObject inParams)
        {
            lock (_sync)
            {
                List<ManagementBaseObject> instances = _namespaces[ns];
                if (target != null && !instances.Contains(target))
                {
                    throw new ManagementException("Not found: the object was deleted");
                }

                switch ((className + "." + method).ToLowerInvariant())
                {
                    case "mscluster_resourcegroup.bringonline":
                        SetState(ns, target, StateOnline, "MSCluster_EventGroupStateChange", EventTypeGroup);
                        break;
                    case "mscluster_resourcegroup.takeoffline":
                        SetState(ns, target, StateOffline, "MSCluster_EventGroupStateChange", EventTypeGroup);
                        break;
                    case "mscluster_resource.bringonline":
                        SetState(ns, target, StateOnline, "MSCluster_EventResourceStateChange", EventTypeResource);
                        break;
                    case "mscluster_resource.takeoffline":
                        SetState(ns, target, StateOffline, "MSCluster_EventResourceStateChange", EventTypeResource);
                        break;
                    case "mscluster_resource.createresource":
                        string group = (string)Find(ns, "MSCluster_ResourceGroup", (string)inParams["Group"])["Name"];
                        string name = (string)inParams["ResourceName"];
                        if (TryFind(ns, "MSCluster_Resource", name) != null)
                        {
                            throw new ManagementException("The cluster resource already exists: " + name);
                        }
                        ManagementBaseObject resource = new ManagementBaseObject("MSCluster_Resource");
                        resource["Name"] = name;
                        resource["Type"] = (string)inParams["ResourceType"];
                        resource["State"] = StateOffline;
                        instances.Add(resource);
                        AddAssociation(ns, "MSCluster_ResourceGroupToResource", "GroupComponent",
                            Reference("MSCluster_ResourceGroup", group), "PartComponent", Reference("MSCluster_Resource", name));
                        Raise(ns, "MSCluster_EventObjectAdd", name, EventTypeResource, StateOffline);
                        break;
                    case "mscluster_resource.deleteresource":
                        // The resource goes with every association that refers to it.
                        string deleted = NormalizeReference(Reference("MSCluster_Resource", (string)target["Name"]));
                        instances.Remove(target);
                        instances.RemoveAll(i => IsReferenceTo(i, deleted));
                        Raise(ns, "MSCluster_EventObjectRemove", (string)target["Name"], EventTypeResource, (UInt32)target["State"]);
                        break;
                    case "mscluster_resource.addpossibleowner":
                        string node = (string)Find(ns, "MSCluster_Node", (string)inParams["NodeName"])["Name"];
                        AddAssociation(ns, "MSCluster_ResourceToPossibleOwner", "GroupComponent",
                            Reference("MSCluster_Resource", (string)target["Name"]), "PartComponent", Reference("MSCluster_Node", node));
                        break;
                    case "mscluster_resource.adddependency":
                        // The resource the method runs on comes to depend on the resource named.
                        string antecedent = (string)Find(ns, "MSCluster_Resource", (string)inParams["Resource"])["Name"];
                        AddAssociation(ns, "MSCluster_ResourceToDependentResource", "Antecedent",
                            Reference("MSCluster_Resource", antecedent), "Dependent", Reference("MSCluster_Resource", (string)target["Name"]));
                        break;
                    default:
                        throw new ManagementException("Method not found: " + className + "." + method);
                }
            }
        }

        /// <summary>
        /// Lets a watcher receive the events raised from now on.
        /// </summary>
        internal void Subscribe(ManagementEventWatcher watcher)
        {
            lock (_sync)
            {
                _watchers.Add(watcher);
            }
        }

        internal void Unsubscribe(ManagementEventWatcher watcher)
        {
            lock (_sync)
            {
                _watchers.Remove(watcher);
            }
        }

        private void SetState(string ns, ManagementBaseObject target, UInt32 state, string eventClass, UInt32 eventType)
        {
            if (!Equals(target["State"], state))
            {
                target["State"] = state;
                Raise(ns, eventClass, (string)target["Name"], eventType, state);
            }
        }

        /// <summary>
        /// Hands a copy of the event to each watcher of its class in the namespace.
        /// </summary>
        private void Raise(string ns, string eventClass, string objectName, UInt32 objectType, UInt32 newState)
        {
            ManagementBaseObject evt = new ManagementBaseObject(eventClass);
            evt["EventObjectName"] = objectName;
            evt["EventObjectType"] = objectType;
            evt["EventNewState"] = newState;
            foreach (ManagementEventWatcher watcher in _watchers)
            {
                if (string.Equals(watcher.Namespace, ns, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(watcher.EventClass, eventClass, StringComparison.OrdinalIgnoreCase))
                {
                    ManagementBaseObject copy = new ManagementBaseObject(eventClass);
                    evt.CopyTo(copy, null);
                    watcher.Deliver(copy);
                }
            }
        }

        private void AddAssociation(string ns, string className, string role1, string ref1, string role2, string ref2)
        {
            foreach (ManagementBaseObject existing in Instances(ns, className))
            {
                if (Matches(existing, role1, ref1) && Matches(existing, role2, ref2))
                {
                    return;
                }
            }
            ManagementBaseObject association = new ManagementBaseObject(className);
            association[role1] = ref1;
            association[role2] = ref2;
            _namespaces[ns].Add(association);
        }

        /// <exception cref="ManagementException">No instance of the class has that name.</exception>
        private ManagementBaseObject Find(string ns, string className, string name)
        {
            ManagementBaseObject found = TryFind(ns, className, name);
            if (found == null)
            {
                throw new ManagementException("Not found: " + className + " " + name);
            }
            return found;
        }

        private ManagementBaseObject TryFind(string ns, string className, string name)
        {
            foreach (ManagementBaseObject stored in Instances(ns, className))
            {
                if (Matches(stored, "Name", name))
                {
                    return stored;
                }
            }
            return null;
        }

        private static bool IsReferenceTo(ManagementBaseObject association, string normalizedReference)
        {
            foreach (string role in ReferenceProperties)
            {
                if (association.HasProperty(role) && string.Equals(NormalizeReference((string)association[role]),
                    normalizedReference, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private IEnumerable<ManagementBaseObject> Instances(string ns, string className)
        {
            if (string.Equals(className, "__namespace", StringComparison.OrdinalIgnoreCase))
            {
                List<ManagementBaseObject> children = new List<ManagementBaseObject>();
                foreach (string path in _namespaces.Keys)
                {
                    int last = path.LastIndexOf('\\');
                    if (last > 0 && string.Equals(path.Substring(0, last), ns, StringComparison.OrdinalIgnoreCase))
                    {
                        ManagementBaseObject child = new ManagementBaseObject("__NAMESPACE");
                        child["Name"] = path.Substring(last + 1);
                        children.Add(child);
                    }
                }
                return children;
            }

            List<ManagementBaseObject> instances = new List<ManagementBaseObject>();
            foreach (ManagementBaseObject stored in _namespaces[ns])
            {
                if (string.Equals(stored.ClassName, className, StringComparison.OrdinalIgnoreCase))
                {
                    instances.Add(stored);
                }
            }
            return instances;
        }

        private static bool Matches(ManagementBaseObject stored, string property, string value)
        {
            if (!stored.HasProperty(property))
            {
                return false;
            }
            string actual = Convert.ToString(stored[property], CultureInfo.InvariantCulture);
            if (ReferenceProperties.Contains(property))
            {
                return string.Equals(NormalizeReference(actual), NormalizeReference(value), StringComparison.OrdinalIgnoreCase);
            }
            return string.Equals(actual, value, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region static methods

        /// <summary>
        /// Turns an object path Class.Key="value" or Class.Key='value' into Class.Key=value, so
        /// references compare whatever their quotes and escapes.
        /// </summary>
        private static string NormalizeReference(string path)
        {
            int eq = path.IndexOf('=');
            if (eq < 0)
            {
                return path;
            }
            string value = path.Substring(eq + 1).Trim();
            if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
            {
                value = Unescape(value.Substring(1, value.Length - 2));
            }
            return path.Substring(0, eq).Trim() + "=" + value;
        }

        /// <summary>
        /// Builds the object path of an instance keyed by Name, as WMI writes it in references.
        /// </summary>
        internal static string Reference(string className, string name)
        {
            return className + ".Name=\"" + name.Replace(@"\", @"\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Removes the backslash escapes of \\, \' and \"; any other backslash stays as written.
        /// </summary>
        private static string Unescape(string text)
        {
            StringBuilder result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\' && i + 1 < text.Length && (text[i + 1] == '\\' || text[i + 1] == '\'' || text[i + 1] == '"'))
                {
                    i++;
                }
                result.Append(text[i]);
            }
            return result.ToString();
        }

        private static string NormalizeNamespace(string ns)
        {
            return ns.Replace('/', '\\').Trim('\\');
        }

        /// <summary>
        /// Reads an instance or an embedded object: property elements with a CIM type (string by
        /// default; a [] suffix makes an array of item elements; object holds properties).
        /// </summary>
        private static ManagementBaseObject ReadObject(XElement element)
        {
            ManagementBaseObject obj = new ManagementBaseObject((string)element.Attribute("class"));
            foreach (XElement property in element.Elements("property"))
            {
                string type = (string)property.Attribute("type") ?? "string";
                object value;
                if (type == "object")
                {
                    value = ReadObject(property);
                }
                else if (type.EndsWith("[]"))
                {
                    Type itemType = CimTypes[type.Substring(0, type.Length - 2)];
                    List<XElement> items = new List<XElement>(property.Elements("item"));
                    Array array = Array.CreateInstance(itemType, items.Count);
                    for (int i = 0; i < items.Count; i++)
                    {
                        array.SetValue(Convert.ChangeType(items[i].Value, itemType, CultureInfo.InvariantCulture), i);
                    }
                    value = array;
                }
                else
                {
                    value = Convert.ChangeType(property.Value, CimTypes[type], CultureInfo.InvariantCulture);
                }
                obj[(string)property.Attribute("name")] = value;
            }
            return obj;
        }

        #endregion
    }
}
