/*
 * Wraps WMI access to a Windows failover cluster's root\MSCluster namespace. It queries the
 * cluster, its groups, resources and nodes, and calls their WMI methods to change state, create
 * and delete resources, and add owners and dependencies. It also runs up to four background
 * threads that raise this class's events on cluster notifications. Every query and action opens a
 * fresh ManagementScope through GetScope from the Scope, Domain, Username, Password and
 * Authentication properties, so Machine must be set first: only its setter assigns Scope. Connect
 * tests the cluster query and records the operating system that AddPossibleOwnerToResource checks.
 * Each watcher pairs a thread field with a stop flag that Enable clears, Disable sets before a
 * bounded join, and Abort sets before aborting; Disconnect and Dispose disable all four.
 */
#region Using Directives

using System;
using System.Threading;
using System.Collections.Generic;
using System.Management;

#endregion

namespace TeltaTia.ClusterManager
{
    /// <summary>
    /// Looking for cluster objects simple to monitoring all status change.
    /// </summary>
    public class ClusterManager : IDisposable
    {
        /// <summary>
        /// Backing field for Machine. The setter also derives Scope from it, so writing this field
        /// directly would leave Scope pointing at the previous machine.
        /// </summary>
        private string _machine;

        /// <summary>
        /// WMI namespace path that every GetScope call in this class connects to. In this class
        /// only the Machine setter assigns it, so it stays null until Machine is set.
        /// </summary>
        public string Scope { get; internal set; }

        /// <summary>
        /// When not null, GetScope turns it into an NTLM authority string; for example "DOM"
        /// becomes "ntlmdomain:DOM". When null, no authority is set on the connection options.
        /// </summary>
        public string Domain { get; set; }

        public string Machine
        {
            get { return _machine; }
            set
            {
                _machine = value;
                // The ordinal string comparison picks the local namespace only for an exact match
                // with Environment.MachineName. For example, on a host named H1, Machine "H2"
                // gives \\H2\root\MSCluster, while "H1" gives root\MSCluster with no server
                // prefix.
                Scope = _machine == Environment.MachineName ? @"root\MSCluster" : @"\\" + Machine + @"\root\MSCluster";
            }
        }

        /// <summary>
        /// Set by Connect through GetOperationSystem. Until Connect runs it holds the enum's
        /// default value, and AddPossibleOwnerToResource compares it against Windows2008 before
        /// doing anything.
        /// </summary>
        public WindowsOperationSystem OperationSystem { get; internal set; }

        /// <summary>
        /// Copied into ConnectionOptions only when it is not null. A null value leaves the option
        /// unset, so the connection uses the calling process's own identity.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Like Username, copied into the connection options only when it is not null.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Copied into ConnectionOptions.Authentication for every scope GetScope builds, including
        /// the scopes the watcher threads open for themselves.
        /// </summary>
        public AuthenticationLevel Authentication { get; set; }

        /// <summary>
        /// Notification each time a new object has been added.
        /// </summary>
        public event ResourceStateChangeEventHandler OnClusterObjectAdd;

        /// <summary>
        /// Notification each time an object has been removed.
        /// </summary>
        public event ResourceStateChangeEventHandler OnClusterObjectRemove;

        /// <summary>
        /// Notification each time the state of a resource group has changed.
        /// </summary>
        public event ResourceStateChangeEventHandler OnGroupStateChange;

        /// <summary>
        /// Notification each time the state of a resource has changed.
        /// </summary>
        public event ResourceStateChangeEventHandler OnResourceStateChange;     

        /// <summary>
        /// Connect on cluster.
        /// </summary>
        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        public void Connect()
        {
            // GetCluster's result is thrown away. Any query failure still stops Connect, but an
            // empty result only makes GetCluster return null, and Connect then carries on to the
            // operating system lookup.
            try
            {
                // Get the cluster in domain
                GetCluster();
                // Get current OS Windows
                OperationSystem = GetOperationSystem();
            }
            catch (ManagementException ex)
            {
                // Both catch blocks wrap the error the same way: the resource format string gets
                // the method label and the original message, and the original exception stays as
                // InnerException.
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.Connect", ex.Message), ex);
            }
            catch (Exception ex)
            {
                // This catch also receives the ClusterManagerException that GetCluster throws, so
                // the caller gets it wrapped a second time, with the first wrapper as
                // InnerException.
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.Connect", ex.Message), ex);
            }
        }

        /// <summary>
        /// Disconnect on cluster.
        /// </summary>
        public void Disconnect()
        {
            // Only the watcher threads are stopped. Queries keep no connection between calls, and
            // OperationSystem and the other properties keep their values, so the instance can
            // still be used afterwards.
            DisableWatchers();
        }

        /// <summary>
        /// Disconnect on cluster.
        /// </summary>
        public void Dispose()
        {
            // Dispose blocks the same way Disconnect does, until every watcher thread has stopped or
            // its Disable wait has run out.
            Disconnect();
        }

        #region Cluster informations

        /// <summary>
        /// Get a Cluster object.
        /// </summary>
        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        internal Cluster GetCluster()
        {
            // Opens a scope, runs the query and wraps the first result. Both the scope connection
            // and the query run inside this try, so connection errors are wrapped as well.
            try
            {
                // Create ManagementScope to use.
                ManagementScope scope = GetScope(Scope, Domain, Machine, Username, Password, Authentication);

                // Create select to use.
                ObjectQuery objQuery = new ObjectQuery("SELECT * FROM MSCluster_Cluster");
                
                // Execute a searcher to use.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, objQuery);
                // GetManagementObjectCollection copies the results into a list that is never null.
                // An empty list means the namespace returned no MSCluster_Cluster instance.
                List<ManagementObject> objects = GetManagementObjectCollection(searcher);

                // Returns null rather than throwing when no instance comes back. This is why
                // Connect can succeed against a namespace that has no cluster object.
                if (objects == null || objects.Count == 0)
                {
                    return null;
                }

                // Only the first instance is used; any further instances in the result are
                // ignored.
                return new Cluster(objects[0]);
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute, 
                    "ClusterManager.GetCluster", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetCluster", ex.Message), ex);
            }
        }

        #endregion

        #region Group methods

        /// <summary>
        /// Get a list of ClusterGroup objects.
        /// </summary>
        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        public List<ClusterGroup> GetGroups()
        {
            // Opens its own scope for each call. With no groups it returns an empty list, not
            // null.
            try
            {
                ManagementScope scope = GetScope(Scope, Domain, Machine, Username, Password, Authentication);

                List<ClusterGroup> listGroups = new List<ClusterGroup>();
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, 
                    new ObjectQuery("SELECT * FROM MSCluster_ResourceGroup"));
                // Each ManagementObject is handed to a ClusterGroup, which keeps it. Later state
                // changes and method calls in this class go through that kept instance.
                foreach (ManagementObject obj in GetManagementObjectCollection(searcher))
                {
                    listGroups.Add(new ClusterGroup(obj));
                }
                return listGroups;
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute, 
                    "ClusterManager.GetGroups", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetGroups", ex.Message), ex);
            }
        }

        /// <summary>
        /// Get a list of ClusterGroup objects names.
        /// </summary>
        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        public List<string> GetGroupNames()
        {
            try
            {
                // Runs the same query as GetGroups but keeps only each group's Name.
                ManagementScope scope = GetScope(Scope, Domain, Machine, Username, Password, Authentication);

                List<string> listGroupsNames = new List<string>();
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT * FROM MSCluster_ResourceGroup"));
                foreach (ManagementObject obj in GetManagementObjectCollection(searcher))
                {
                    // GetPropertyValue returns null when Name is missing or is not a string. Such
                    // a group then adds a null entry to the list instead of causing a failure.
                    listGroupsNames.Add(GetPropertyValue<string>(obj, "Name"));
                }
                return listGroupsNames;
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute, 
                    "ClusterManager.GetGroups", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetGroups", ex.Message), ex);
            }
        }

        /// <summary>
        /// Get a ClusterGroup object.
        /// </summary>
        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        public ClusterGroup GetGroup(string groupName)
        {
            // The empty-name check runs before the try, so this exception reaches the caller
            // unwrapped. Failures inside the try are wrapped once more.
            if (string.IsNullOrEmpty(groupName))
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamEmpty, "groupName"));
            }

            try
            {
                ManagementScope scope = GetScope(Scope, Domain, Machine, Username, Password, Authentication);

                // Backslashes are doubled first and single quotes then escaped, so the name
                // survives inside the single-quoted WQL literal. For example, a'b\c becomes
                // 'a\'b\\c'.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT * FROM MSCluster_ResourceGroup where Name = '" + 
                    groupName.Replace(@"\", @"\\").Replace("'", @"\'") + @"'"));

                List<ManagementObject> objs = GetManagementObjectCollection(searcher);
                // Returns the first match, or null when nothing matches. Callers such as
                // BringGroupOnline turn a null into a not-exist error.
                return objs.Count > 0 ? new ClusterGroup(objs[0]) : null;
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetGroups", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetGroups", ex.Message), ex);
            }
        }

        /// <summary>
        /// Check whether a ClusterGroup object exists.
        /// </summary>
        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        public bool GroupExist(string groupName)
        {
            // The argument check still throws for null or empty names. Only failures after it are
            // turned into false by the catch below.
            if (string.IsNullOrEmpty(groupName))
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamEmpty, "groupName"));
            }

            try
            {
                // This opens a new connection just like GetGroup does, so a check followed by
                // GetGroup connects twice.
                ManagementScope scope = GetScope(Scope, Domain, Machine, Username, Password, Authentication);

                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT * FROM MSCluster_ResourceGroup where Name = '" + 
                    groupName.Replace(@"\", @"\\").Replace("'", @"\'") + @"'"));

                List<ManagementObject> objs = GetManagementObjectCollection(searcher);
                return objs.Count > 0;
            }
            catch
            {
                // Every exception, including an unreachable host or bad credentials, returns
                // false. The caller cannot tell such a failure from a group that does not exist.
                return false;
            }
        }

        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        public void BringGroupOnline(string groupName, UInt32 segtimeout)
        {
            // segtimeout has no default here, unlike the resource overloads, which default to 1.
            // The value is passed to the WMI TimeOut parameter as is.
            if (string.IsNullOrEmpty(groupName))
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamEmpty, "groupName"));
            }

            try
            {
                // GetGroup opens its own scope and runs the lookup. Its ClusterManagerException is
                // caught below and wrapped again under this method's label.
                ClusterGroup group = GetGroup(groupName);
                if (group == null)
                {
                    // Thrown inside the try, so the catch(Exception) below wraps it. The caller
                    // sees the not-exist message inside the BringGroupOnline error, with this
                    // exception as InnerException.
                    throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamNotExist, "Group", groupName));
                }

                // The parameter object comes from the method definition of the instance that
                // GetGroup found, and the using block disposes it after the call. The output
                // object that InvokeMethod returns is not read.
                using (ManagementBaseObject inParams = group.Instance.GetMethodParameters("BringOnline"))
                {
                    inParams["TimeOut"] = segtimeout;
                    // Runs on the group instance that GetGroup just fetched, so the call acts on
                    // that group's WMI object path.
                    group.Instance.InvokeMethod("BringOnline", inParams, null);
                }
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.BringGroupOnline", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute, 
                    "ClusterManager.BringGroupOnline", ex.Message), ex);
            }
        }

        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        public void TakeGroupOffline(string groupName, UInt32 segtimeout)
        {
            // Follows the same steps as BringGroupOnline: validate, look up the group, fail if it
            // is missing, then invoke TakeOffline with the given timeout.
            if (string.IsNullOrEmpty(groupName))
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamEmpty, "groupName"));
            }

            try
            {
                ClusterGroup group = GetGroup(groupName);
                if (group == null)
                {
                    throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamNotExist, "Group", groupName));
                }

                // The parameter object is built from the group's own TakeOffline definition and
                // disposed after the single call.
                using (ManagementBaseObject inParams = group.Instance.GetMethodParameters("TakeOffline"))
                {
                    inParams["TimeOut"] = segtimeout;
                    group.Instance.InvokeMethod("TakeOffline", inParams, null);
                }
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.TakeGroupOffline", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.TakeGroupOffline", ex.Message), ex);
            }
        }

        #endregion

        #region Resource methods

        /// <summary>
        /// Get a list of ClusterResource objects.
        /// </summary>
        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        public List<ClusterResource> GetResources()
        {
            // Lists every MSCluster_Resource in the namespace, each wrapped in a ClusterResource.
            // Returns an empty list when there are none.
            try
            {
                ManagementScope scope = GetScope(Scope, Domain, Machine, Username, Password, Authentication);

                List<ClusterResource> listResources = new List<ClusterResource>();
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT * FROM MSCluster_Resource"));
                foreach (ManagementObject obj in GetManagementObjectCollection(searcher))
                {
                    listResources.Add(new ClusterResource(obj));
                }
                return listResources;
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetResources", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetResources", ex.Message), ex);
            }
        }

        /// <summary>
        /// Get a list of ClusterResource names.
        /// </summary>
        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        public List<string> GetResourceNames()
        {
            try
            {
                // Runs the same query as GetResources but keeps only each resource's Name.
                // Unreadable names become null entries.
                ManagementScope scope = GetScope(Scope, Domain, Machine, Username, Password, Authentication);

                List<string> listResourcesNames = new List<string>();
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT * FROM MSCluster_Resource"));
                foreach (ManagementObject obj in GetManagementObjectCollection(searcher))
                {
                    listResourcesNames.Add(GetPropertyValue<string>(obj, "Name"));
                }
                return listResourcesNames;
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute, 
                    "ClusterManager.GetResources", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetResources", ex.Message), ex);
            }
        }

        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        internal List<ClusterResource> GetResourcesByGroup(string groupName)
        {
            // Finds the group's members through the group-to-resource association and then fetches
            // each member in full. The empty-name check is outside the try, like the other
            // argument checks.
            if (string.IsNullOrEmpty(groupName))
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamEmpty, "groupName"));
            }

            try
            {
                ManagementScope scope = GetScope(Scope, Domain, Machine, Username, Password, Authentication);

                List<ClusterResource> listResources = new List<ClusterResource>();
                // The association is filtered by its GroupComponent reference. Only backslashes
                // are doubled here: group A\B produces GroupComponent =
                // "MSCluster_ResourceGroup.Name='A\\B'".
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope,
                    new ObjectQuery(@"SELECT * FROM MSCluster_ResourceGroupToResource WHERE GroupComponent = " + 
                    "\"MSCluster_ResourceGroup.Name='" + groupName.Replace(@"\", @"\\") + @"'"""));

                List<ManagementObject> objs = GetManagementObjectCollection(searcher);       
                foreach (ManagementObject obj in objs)
                {
                    // Turns the reference back into a plain name by removing the class prefix and
                    // all double quotes, then collapsing doubled backslashes. For example,
                    // MSCluster_Resource.Name="Disk\\Q" gives Disk\Q.
                    string resource = obj["PartComponent"].ToString().Replace("MSCluster_Resource.Name=\"", "")
                        .Replace("\"", "").Replace(@"\\", @"\");
                    // Each member costs one more query with its own connection. When GetResource
                    // finds no match for a parsed name, the list gets a null entry.
                    listResources.Add(GetResource(resource));
                }
                return listResources;
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute, 
                    "ClusterManager.GetResourcesByGroup", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetResourcesByGroup", ex.Message), ex);
            }
        }

        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        internal List<string> GetResourceNamesByGroup(string groupName)
        {
            // Runs the same association query as GetResourcesByGroup. It returns the parsed names
            // directly, without one lookup per member.
            if (string.IsNullOrEmpty(groupName))
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamEmpty, "groupName"));
            }

            try
            {
                ManagementScope scope = GetScope(Scope, Domain, Machine, Username, Password, Authentication);

                List<string> listNames = new List<string>();
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT * FROM MSCluster_ResourceGroupToResource WHERE GroupComponent = " + 
                    "\"MSCluster_ResourceGroup.Name='" + groupName.Replace(@"\", @"\\") + "'\""));

                List<ManagementObject> objs = GetManagementObjectCollection(searcher);
                foreach (ManagementObject obj in objs)
                {
                    // Parses the reference the same way as GetResourcesByGroup does, so the two
                    // methods return matching names in the same order.
                    string resource = obj["PartComponent"].ToString().Replace("MSCluster_Resource.Name=\"", "")
                        .Replace("\"", "").Replace(@"\\", @"\");
                    listNames.Add(resource);
                }
                return listNames;
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute, 
                    "ClusterManager.GetResourcesByGroup", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetResourcesByGroup", ex.Message), ex);
            }
        }

        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        public ClusterResource GetResource(string resourceName)
        {
            // Looks up one resource by exact name and returns its wrapper, or null when there is
            // no match.
            if (string.IsNullOrEmpty(resourceName))
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamEmpty, "resourceName"));
            }

            try
            {
                ManagementScope scope = GetScope(Scope, Domain, Machine, Username, Password, Authentication);

                // Uses the same escaping as GetGroup. For example, x'y becomes 'x\'y' inside the
                // WQL literal.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT * FROM MSCluster_Resource where Name = '" + 
                    resourceName.Replace(@"\", @"\\").Replace("'", @"\'") + @"'"));

                List<ManagementObject> objs = GetManagementObjectCollection(searcher);
                // Only the first match is used. Null is returned rather than an exception, and
                // callers decide whether that is an error.
                return objs.Count > 0 ? new ClusterResource(objs[0]) : null;
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetResource", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetResource", ex.Message), ex);
            }
        }

        /// <exception cref="ClusterManagerException"></exception>
        public ClusterResource CreateResource(string groupName, string resourceName, 
            string resourceType, bool separateMonitor = false)
        {
            // All three arguments are checked before any connection is opened. Each failed check
            // throws unwrapped, naming the parameter.
            if (string.IsNullOrEmpty(groupName))
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamEmpty, "groupName"));
            }
            if (string.IsNullOrEmpty(resourceName))
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamEmpty, "resourceName"));
            }
            if (string.IsNullOrEmpty(resourceType))
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamEmpty, "resourceType"));
            }

            try
            {
                // The class is bound through GetScope, so it uses the credentials and authority
                // that the queries use.
                ManagementClass instance = new ManagementClass(GetScope(Scope, Domain, Machine, Username, Password, Authentication),
                    new ManagementPath("MSCluster_Resource"), null);
                // CreateResource is invoked on the MSCluster_Resource class itself, not on an
                // instance, because no resource object exists yet.
                using (ManagementBaseObject inParams = instance.GetMethodParameters("CreateResource"))
                {

                    inParams["Group"] = groupName;
                    inParams["ResourceName"] = resourceName;
                    inParams["ResourceType"] = resourceType;
                    // separateMonitor defaults to false in the signature and is sent as a boolean
                    // input parameter.
                    inParams["SeparateMonitor"] = separateMonitor;

                    instance.InvokeMethod("CreateResource", inParams, null);
                    // The new resource is looked up again by name so the caller gets a wrapper
                    // around the live instance. This opens another connection, and the result is
                    // null if the lookup finds no match.
                    return GetResource(resourceName);
                }
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.CreateResource", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.CreateResource", ex.Message), ex);
            }
        }

        /// <exception cref="ClusterManagerException"></exception>
        public void DeleteResource(ClusterResource resource)
        {
            // This check also catches a null that the string overload passes in when its lookup
            // finds nothing.
            if (resource == null)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamEmpty, "resource"));
            }

            try
            {
                // DeleteResource gets no input values; the empty parameter object from the
                // instance's method definition is passed as it is.
                using (ManagementBaseObject inParams = resource.Instance.GetMethodParameters("DeleteResource"))
                {
                    // After this call, resource.Instance still refers to the deleted object, so
                    // the caller should not use that wrapper again.
                    resource.Instance.InvokeMethod("DeleteResource", inParams, null);
                }
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.DeleteResource", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.DeleteResource", ex.Message), ex);
            }
        }

        /// <exception cref="ClusterManagerException"></exception>
        public void DeleteResource(string resourceName)
        {
            // The string overload adds a lookup in front of the wrapper overload.
            if (string.IsNullOrEmpty(resourceName))
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamEmpty, "resourceName"));
            }

            try
            {
                // When no resource matches, resource is null. The next call then throws its
                // "resource" argument error, which is caught and wrapped here.
                ClusterResource resource = GetResource(resourceName);
                DeleteResource(resource);
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.DeleteResource", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.DeleteResource", ex.Message), ex);
            }
        }

        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        public bool ResourceExist(string resourceName)
        {
            // Works like GroupExist: the argument check throws, and any later failure, including a
            // connection failure, is reported as false.
            if (string.IsNullOrEmpty(resourceName))
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamEmpty, "resourceName"));
            }

            try
            {
                ManagementScope scope = GetScope(Scope, Domain, Machine, Username, Password, Authentication);

                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(
                    "SELECT * FROM MSCluster_Resource where Name = '" + resourceName.Replace(@"\", @"\\").Replace("'", @"\'") + @"'"));

                List<ManagementObject> objs = GetManagementObjectCollection(searcher);
                return objs.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <exception cref="ClusterManagerException"></exception>
        public void BringResourceOnline(string resourceName, UInt32 segtimeout = 1)
        {
            // With the default segtimeout of 1, TimeOut is sent as 1. Callers that need a
            // different TimeOut must pass it explicitly.
            if (string.IsNullOrEmpty(resourceName))
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamEmpty, "resourceName"));
            }

            try
            {
                // GetResource runs a separate query on its own connection before the method call.
                ClusterResource resource = GetResource(resourceName);
                if (resource == null)
                {
                    // Thrown inside the try, so the catch below wraps it under the
                    // BringResourceOnline label.
                    throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamNotExist, 
                        "Resource", resourceName));
                }

                // The parameter object comes from this resource instance's BringOnline definition
                // and is disposed after the single invoke.
                using (ManagementBaseObject inParams = resource.Instance.GetMethodParameters("BringOnline"))
                {
                    inParams["TimeOut"] = segtimeout;
                    resource.Instance.InvokeMethod("BringOnline", inParams, null);
                }
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.BringResourceOnline", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute, 
                    "ClusterManager.BringResourceOnline", ex.Message), ex);
            }
        }

        /// <exception cref="ClusterManagerException"></exception>
        public void TakeResourceOffline(string resourceName, UInt32 segtimeout = 1)
        {
            // Follows the same steps as BringResourceOnline, with TakeOffline and the same default
            // timeout of 1.
            if (string.IsNullOrEmpty(resourceName))
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamEmpty, "resourceName"));
            }

            try
            {
                ClusterResource resource = GetResource(resourceName);
                if (resource == null)
                {
                    throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamNotExist, 
                        "Resource", resourceName));
                }

                // The parameter object comes from the resource's TakeOffline definition, and only
                // TimeOut is set on it.
                using (ManagementBaseObject inParams = resource.Instance.GetMethodParameters("TakeOffline"))
                {
                    inParams["TimeOut"] = segtimeout;
                    resource.Instance.InvokeMethod("TakeOffline", inParams, null);
                }
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.TakeResourceOffline", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.TakeResourceOffline", ex.Message), ex);
            }
        }

        #endregion

        #region Resource's methods

        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        public void AddPossibleOwnerToResource(ClusterResource resource, string nodeName)
        {
            // Both arguments are checked before the version test, so bad input throws even when
            // the call would otherwise do nothing.
            if (resource == null)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamEmpty, "resource"));
            }

            if (string.IsNullOrEmpty(nodeName))
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamEmpty, "nodeName"));
            }

            // Not Supported SO.
            if (OperationSystem < WindowsOperationSystem.Windows2008)
            {
                // Below Windows2008 the method returns without error and without adding the owner,
                // so the caller gets no sign that nothing happened. OperationSystem is only set by
                // Connect.
                return;
            }

            try
            {
                // One AddPossibleOwner call per node name, using the parameter object from the
                // resource's own method definition.
                using (ManagementBaseObject inParams = resource.Instance.GetMethodParameters("AddPossibleOwner"))
                {
                    inParams["NodeName"] = nodeName;
                    resource.Instance.InvokeMethod("AddPossibleOwner", inParams, null);
                }
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.AddPossibleOwnerToResource", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.AddPossibleOwnerToResource", ex.Message), ex);
            }
        }

        /// <summary>
        /// Sends each name through the single-node overload, in array order. The first exception
        /// stops the loop, and owners added before it stay added.
        /// </summary>
        public void AddPossibleOwnerToResource(ClusterResource resource, string[] nodeNames)
        {
            foreach (string nodeName in nodeNames)
            {
                AddPossibleOwnerToResource(resource, nodeName);
            }
        }

        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        public void AddPossibleOwnerToResource(string resourceName, string nodeName)
        {
            // GetResource throws unwrapped for an empty name. A name with no match gives null,
            // which the next overload rejects as an empty "resource" argument.
            ClusterResource resource = GetResource(resourceName);
            AddPossibleOwnerToResource(resource, nodeName);
        }

        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        public void AddPossibleOwnerToResource(string resourceName, string[] nodeNames)
        {
            // A single lookup serves every node name in the array.
            ClusterResource resource = GetResource(resourceName);
            AddPossibleOwnerToResource(resource, nodeNames);
        }

        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        public List<ClusterResource> GetDependentResourcesByResource(string resourceName)
        {
            // Follows dependency links from the given resource and returns the full wrapper of
            // each resource on the Dependent side.
            if (string.IsNullOrEmpty(resourceName))
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamEmpty, "resourceName"));
            }

            try
            {
                ManagementScope scope = GetScope(Scope, Domain, Machine, Username, Password, Authentication);

                List<ClusterResource> listResources = new List<ClusterResource>();
                // The association is filtered on Antecedent. Here single quotes are escaped as
                // well as backslashes, unlike the group association query.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT * FROM MSCluster_ResourceToDependentResource WHERE " + 
                    "Antecedent = \"MSCluster_Resource.Name='" + resourceName.Replace(@"\", @"\\").Replace("'", @"\'") + "'\""));

                List<ManagementObject> objs = GetManagementObjectCollection(searcher);
                foreach (ManagementObject obj in objs)
                {
                    // Parses the Dependent reference as GetResourcesByGroup parses PartComponent:
                    // prefix and double quotes removed, doubled backslashes collapsed.
                    string resource = obj["Dependent"].ToString().Replace("MSCluster_Resource.Name=\"", "")
                        .Replace("\"", "").Replace(@"\\", @"\");
                    // One more query per dependent. A name with no match adds a null entry.
                    listResources.Add(GetResource(resource));
                }
                return listResources;
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute, 
                    "ClusterManager.GetDependentResourcesByResource", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetDependentResourcesByResource", ex.Message), ex);
            }
        }

        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        public List<string> GetDependentResourceNamesByResource(string resourceName)
        {
            // Runs the same query and parsing as GetDependentResourcesByResource but returns only
            // the names, without the per-item lookups.
            if (string.IsNullOrEmpty(resourceName))
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamEmpty, "resourceName"));
            }

            try
            {
                ManagementScope scope = GetScope(Scope, Domain, Machine, Username, Password, Authentication);

                List<string> listResources = new List<string>();
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT * FROM MSCluster_ResourceToDependentResource WHERE " +
                    "Antecedent = \"MSCluster_Resource.Name='" + resourceName.Replace(@"\", @"\\").Replace("'", @"\'") + "'\""));

                List<ManagementObject> objs = GetManagementObjectCollection(searcher);
                foreach (ManagementObject obj in objs)
                {
                    string resource = obj["Dependent"].ToString().Replace("MSCluster_Resource.Name=\"", "")
                        .Replace("\"", "").Replace(@"\\", @"\");
                    listResources.Add(resource);
                }
                return listResources;
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetDependentResourcesByResource", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetDependentResourcesByResource", ex.Message), ex);
            }
        }        

        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        public void SetDependentResourcesByResource(ClusterResource resource, string[] dependents)
        {
            // Both checks run before any WMI call. An empty array is rejected instead of being
            // treated as nothing to do.
            if (resource == null)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamEmpty, "resource"));
            }

            if (dependents == null || dependents.Length == 0)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamEmpty, "dependents"));
            }

            try
            {
                // One parameter object serves the whole loop. Each pass overwrites Resource and
                // calls AddDependency once. If one name fails, the loop stops, and dependencies
                // added before it remain.
                using (ManagementBaseObject inParams = resource.Instance.GetMethodParameters("AddDependency"))
                {
                    foreach (string dep in dependents)
                    {
                        // Names are passed as given, so a null or empty element in the array still
                        // reaches WMI as the Resource value.
                        inParams["Resource"] = dep;
                        resource.Instance.InvokeMethod("AddDependency", inParams, null);
                    }
                }
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetDependentResourcesByResource", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetDependentResourcesByResource", ex.Message), ex);
            }
        }

        #endregion

        #region Node methods

        /// <summary>
        /// Get a list of ClusterNode objects.
        /// </summary>
        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        public List<ClusterNode> GetNodes()
        {
            // Lists every MSCluster_Node, each wrapped in a ClusterNode. Returns an empty list
            // when there are none.
            try
            {
                ManagementScope scope = GetScope(Scope, Domain, Machine, Username, Password, Authentication);

                List<ClusterNode> listNodes = new List<ClusterNode>();
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT * FROM MSCluster_Node"));
                List<ManagementObject> objs = GetManagementObjectCollection(searcher);
                foreach (ManagementObject obj in objs)
                {
                    listNodes.Add(new ClusterNode(obj));
                }
                return listNodes;
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute, 
                    "ClusterManager.GetNodes", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetNodes", ex.Message), ex);
            }
        }

        /// <summary>
        /// Get a list of ClusterNode names.
        /// </summary>
        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        public List<string> GetNodeNames()
        {
            try
            {
                // Runs the same query as GetNodes but keeps only the Name values, which are null
                // where unreadable.
                ManagementScope scope = GetScope(Scope, Domain, Machine, Username, Password, Authentication);

                List<string> listNodesNames = new List<string>();
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT * FROM MSCluster_Node"));
                List<ManagementObject> objs = GetManagementObjectCollection(searcher);
                foreach (ManagementObject obj in objs)
                {
                    listNodesNames.Add(GetPropertyValue<string>(obj, "Name"));
                }
                return listNodesNames;
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetNodes", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetNodes", ex.Message), ex);
            }
        }

        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        public ClusterNode GetNode(string nodeName)
        {
            // Looks up one node by exact name and returns its wrapper, or null when there is no
            // match.
            if (string.IsNullOrEmpty(nodeName))
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamEmpty, "nodeName"));
            }

            try
            {
                ManagementScope scope = GetScope(Scope, Domain, Machine, Username, Password, Authentication);

                // Uses the same quote and backslash escaping as the group and resource lookups.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT * FROM MSCluster_Node where Name ='" + nodeName.Replace(@"\", @"\\").Replace("'", @"\'") + "'"));

                List<ManagementObject> objs = GetManagementObjectCollection(searcher);
                // objs is never null, so an empty result is the only path to a null return.
                return objs != null && objs.Count > 0 ? new ClusterNode(objs[0]) : null;
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetNode", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetNode", ex.Message), ex);
            }
        }

        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        public List<ClusterNode> GetPossibleOwnerNodesByResource(string resourceName)
        {
            // Reads the possible-owner association for a resource and returns the full node
            // wrapper for each owner.
            if (string.IsNullOrEmpty(resourceName))
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamEmpty, "resourceName"));
            }

            try
            {
                ManagementScope scope = GetScope(Scope, Domain, Machine, Username, Password, Authentication);

                List<ClusterNode> listNodes = new List<ClusterNode>();
                // In this association the resource sits in GroupComponent and the node in
                // PartComponent. The resource name is escaped for both backslashes and single
                // quotes.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT * FROM MSCluster_ResourceToPossibleOwner " + 
                    " WHERE GroupComponent = \"MSCluster_Resource.Name='" + resourceName.Replace(@"\", @"\\").Replace("'", @"\'") + "'\""));

                List<ManagementObject> objs = GetManagementObjectCollection(searcher);
                foreach (ManagementObject obj in objs)
                {
                    // Only the prefix and double quotes are removed; doubled backslashes are not
                    // collapsed here, unlike the resource-name parsing. MSCluster_Node.Name="N1"
                    // gives N1.
                    string node = obj["PartComponent"].ToString().Replace("MSCluster_Node.Name=\"", "").Replace("\"", "");
                    // GetNode runs another query for each owner. A name with no matching node adds
                    // a null entry.
                    listNodes.Add(GetNode(node));
                }
                return listNodes;
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetPossibleOwnerNodesByResource", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetPossibleOwnerNodesByResource", ex.Message), ex);
            }
        }

        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        public List<string> GetPossibleOwnerNodeNamesByResource(string resourceName)
        {
            // Runs the same possible-owner query and returns the parsed node names without looking
            // each one up.
            if (string.IsNullOrEmpty(resourceName))
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamEmpty, "resourceName"));
            }

            try
            {
                ManagementScope scope = GetScope(Scope, Domain, Machine, Username, Password, Authentication);

                List<string> listNames = new List<string>();
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT * FROM MSCluster_ResourceToPossibleOwner " +
                    " WHERE GroupComponent = \"MSCluster_Resource.Name='" + resourceName.Replace(@"\", @"\\").Replace("'", @"\'") + "'\""));

                List<ManagementObject> objs = GetManagementObjectCollection(searcher);
                foreach (ManagementObject obj in objs)
                {
                    string node = obj["PartComponent"].ToString().Replace("MSCluster_Node.Name=\"", "").Replace("\"", "");
                    listNames.Add(node);
                }
                return listNames;
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetPossibleOwnerNodesByResource", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetPossibleOwnerNodesByResource", ex.Message), ex);
            }
        }

        /// <exception cref="TeltaTia.ClusterManager.ClusterManagerException"></exception>
        public string GetOwnerNodeOfResource(string resourceName)
        {
            // Finds the node that currently hosts the resource through
            // MSCluster_NodeToActiveResource.
            if (string.IsNullOrEmpty(resourceName))
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_ParamEmpty, "resourceName"));
            }

            // Starts empty so that a resource with no active-node link returns an empty string
            // rather than null.
            string ownerNode = string.Empty;
            try
            {
                ManagementScope scope = GetScope(Scope, Domain, Machine, Username, Password, Authentication);

                // The reference is written with the name in double quotes inside a single-quoted
                // literal. Only backslashes are doubled: "Disk Q:" gives
                // PartComponent='MSCluster_Resource.Name="Disk Q:"'.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, 
                    new ObjectQuery(string.Format(
                    "SELECT * FROM MSCluster_NodeToActiveResource where PartComponent='MSCluster_Resource.Name=\"{0}\"'", 
                    resourceName.Replace(@"\", @"\\"))));
                List<ManagementObject> objs = GetManagementObjectCollection(searcher);               
                if (objs != null && objs.Count > 0)
                {
                    ManagementObject obj = objs[0];
                    // GroupComponent holds the node reference. It is stripped to the bare name and
                    // doubled backslashes are collapsed; MSCluster_Node.Name="N1" gives N1.
                    ownerNode = obj["GroupComponent"].ToString().Replace("MSCluster_Node.Name=\"", "")
                        .Replace("\"", "").Replace(@"\\", @"\");
                    // Only the first association row is used.
                    return ownerNode;
                }
            }
            catch (ManagementException ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetOwnerNodeOfResource", ex.Message), ex);
            }
            catch (Exception ex)
            {
                throw new ClusterManagerException(string.Format(ClusterResources.Error_MethodExecute,
                    "ClusterManager.GetOwnerNodeOfResource", ex.Message), ex);
            }
            // Reached only when no association row matched, so ownerNode is still the empty string
            // here.
            return ownerNode;
        }

        #endregion

        #region Watcher controls

        /// <summary>
        /// Restarts the resource-state watcher. An existing thread is first asked to stop, with a
        /// join of up to 1500 ms (1000 plus 500), so a second Enable replaces the thread instead of
        /// adding another.
        /// </summary>
        public void EnableWatcherResourceStateChange()
        {
            if (_threadResourceStateChange != null)
            {
                DisableWatcherResourceStateChange(500);
            }

            // Cleared after the Disable call set it, so the new thread does not see the old stop
            // request and exit at once.
            _abortThreadResourceStateChange = false;
            _threadResourceStateChange = new Thread(ThreadWatcherResourceStateChange);
            // Returns as soon as the thread starts. Scope connection happens inside the thread, so
            // connection failures are not reported back here.
            _threadResourceStateChange.Start();
        }

        /// <summary>
        /// Asks the resource-state worker to stop and waits a bounded time. Does nothing when no
        /// thread is recorded.
        /// </summary>
        public void DisableWatcherResourceStateChange(Int32 timeOutWatcher)
        {
            if (_threadResourceStateChange == null)
            {
                return;
            }

            // Raised before the join so the worker sees it at its next loop check, after the
            // current wait ends.
            _abortThreadResourceStateChange = true;
            // Blocks until the worker stops, which it does at the end of its current wait of one
            // second at most, and no more than timeOutWatcher milliseconds longer, so a blocked
            // handler, or a call from a handler on the watcher thread, does not hold it forever.
            _threadResourceStateChange.Join(WatcherWaitMilliseconds + timeOutWatcher);
            // The field is cleared whether Join returned true or false, so a later Enable or Abort
            // no longer refers to that thread.
            _threadResourceStateChange = null;
        }

        /// <summary>
        /// Stops the resource-state worker without waiting for it. This is the forced alternative
        /// to the bounded join in Disable.
        /// </summary>
        public void AbortWatcherResourceStateChange()
        {
            if (_threadResourceStateChange == null)
            {
                return;
            }

            _abortThreadResourceStateChange = true;
            // Thread.Abort is called after the flag is set, so the worker is interrupted even in
            // the middle of a wait or a handler.
            _threadResourceStateChange.Abort();
            _threadResourceStateChange = null;
        }

        /// <summary>
        /// Restarts the group-state watcher in the same way as the resource-state one: disable any
        /// old thread for up to 1500 ms, clear the flag, start a new thread.
        /// </summary>
        public void EnableWatcherGroupStateChange()
        {
            if (_threadGroupStateChange != null)
            {
                DisableWatcherGroupStateChange(500);
            }

            _abortThreadGroupStateChange = false;
            _threadGroupStateChange = new Thread(ThreadWatcherGroupStateChange);
            _threadGroupStateChange.Start();
        }

        /// <summary>
        /// Same stop protocol as the resource-state watcher: set the flag, then join for up to 1000
        /// plus timeOutWatcher milliseconds.
        /// </summary>
        public void DisableWatcherGroupStateChange(Int32 timeOutWatcher)
        {
            if (_threadGroupStateChange == null)
            {
                return;
            }

            _abortThreadGroupStateChange = true;
            _threadGroupStateChange.Join(WatcherWaitMilliseconds + timeOutWatcher);
            _threadGroupStateChange = null;
        }

        /// <summary>
        /// Forced stop of the group-state worker, with no wait for it to finish.
        /// </summary>
        public void AbortWatcherGroupStateChange()
        {
            if (_threadGroupStateChange == null)
            {
                return;
            }

            _abortThreadGroupStateChange = true;
            _threadGroupStateChange.Abort();
            _threadGroupStateChange = null;
        }

        /// <summary>
        /// Restarts the object-add watcher with the same disable, clear and start sequence.
        /// </summary>
        public void EnableWatcherClusterObjectAdd()
        {
            if (_threadObjectAdd != null)
            {
                DisableWatcherClusterObjectAdd(500);
            }

            _abortThreadObjectAdd = false;
            _threadObjectAdd = new Thread(ThreadWatcherObjectAdd);
            _threadObjectAdd.Start();
        }

        /// <summary>
        /// Bounded stop of the object-add worker, with the same join limit as the other watchers.
        /// </summary>
        public void DisableWatcherClusterObjectAdd(Int32 timeOutWatcher)
        {
            if (_threadObjectAdd == null)
            {
                return;
            }

            _abortThreadObjectAdd = true;
            _threadObjectAdd.Join(WatcherWaitMilliseconds + timeOutWatcher);
            _threadObjectAdd = null;
        }

        /// <summary>
        /// Forced stop of the object-add worker, with no wait.
        /// </summary>
        public void AbortWatcherClusterObjectAdd()
        {
            if (_threadObjectAdd == null)
            {
                return;
            }

            _abortThreadObjectAdd = true;
            _threadObjectAdd.Abort();
            _threadObjectAdd = null;
        }

        /// <summary>
        /// Restarts the object-remove watcher with the same sequence. Its thread field is named
        /// _threadClusterObjectRemove, but its flag is _abortThreadObjectRemove.
        /// </summary>
        public void EnableWatcherClusterObjectRemove()
        {
            if (_threadClusterObjectRemove != null)
            {
                DisableWatcherClusterObjectRemove(500);
            }

            _abortThreadObjectRemove = false;
            _threadClusterObjectRemove = new Thread(ThreadWatcherObjectRemove);
            _threadClusterObjectRemove.Start();
        }

        /// <summary>
        /// Bounded stop of the object-remove worker, with the same join limit.
        /// </summary>
        public void DisableWatcherClusterObjectRemove(Int32 timeOutWatcher)
        {
            if (_threadClusterObjectRemove == null)
            {
                return;
            }

            _abortThreadObjectRemove = true;
            _threadClusterObjectRemove.Join(WatcherWaitMilliseconds + timeOutWatcher);
            _threadClusterObjectRemove = null;
        }

        /// <summary>
        /// Forced stop of the object-remove worker, with no wait.
        /// </summary>
        public void AbortWatcherClusterObjectRemove()
        {
            if (_threadClusterObjectRemove == null)
            {
                return;
            }

            _abortThreadObjectRemove = true;
            _threadClusterObjectRemove.Abort();
            _threadClusterObjectRemove = null;
        }

        /// <summary>
        /// Starts four independent threads, each opening its own connection. Calling this again
        /// restarts each watcher in turn, which can block for up to 1500 ms per running watcher.
        /// </summary>
        public void EnableWatchers()
        {
            EnableWatcherClusterObjectAdd();
            EnableWatcherClusterObjectRemove();
            EnableWatcherGroupStateChange();
            EnableWatcherResourceStateChange();           
        }

        /// <summary>
        /// The four stops run one after another, each joining for up to 1100 ms (1000 plus 100).
        /// Disconnect and Dispose can therefore block for about 4.4 seconds in the worst case.
        /// </summary>
        public void DisableWatchers()
        {
            DisableWatcherClusterObjectAdd(100);
            DisableWatcherClusterObjectRemove(100);
            DisableWatcherGroupStateChange(100);
            DisableWatcherResourceStateChange(100);
        }

        /// <summary>
        /// Aborts all four workers without waiting on any of them.
        /// </summary>
        public void AbortWatchers()
        {
            AbortWatcherClusterObjectAdd();
            AbortWatcherClusterObjectRemove();
            AbortWatcherGroupStateChange();
            AbortWatcherResourceStateChange();
        }

        /// <summary>
        /// Private member for watcher on thread for the resource state change.
        /// </summary>
        private void ThreadWatcherResourceStateChange()
        {
            // With WatcherWaitMilliseconds at 1000, each wait gives up after one second, so the
            // stop flag is read at least once a second when no handler is running.
            TimeSpan timeOutWatcher = TimeSpan.FromMilliseconds(WatcherWaitMilliseconds);
            // Each watcher thread builds and connects its own scope. When the cluster cannot be
            // reached, the thread ends without watching; the caller of Enable does not see it.
            ManagementScope scope;
            try
            {
                scope = GetScope(Scope, Domain, Machine, Username, Password, Authentication);
            }
            catch
            {
                return;
            }
            // The scope from GetScope is already connected, so the helper only builds the watcher
            // for the resource-state event class.
            ManagementEventWatcher watcher = GetEventResourceStateChange(scope);
            // The flag is read again on every pass; Disable and Abort set it from another thread.
            while (!_abortThreadResourceStateChange)
            {
                try
                {
                    // The options are rebuilt on every pass: no context, a one-second timeout and
                    // a block size of 1. WaitForNextEvent therefore returns one event or throws on
                    // timeout.
                    watcher.Options = new EventWatcherOptions(null, timeOutWatcher, 1);
                    // Each received event is wrapped in EventResourceStateChange before it is
                    // passed on.
                    EventResourceStateChange evt = new EventResourceStateChange(watcher.WaitForNextEvent());
                    // Handlers run on this watcher thread. While a handler runs, no new wait
                    // starts, and Disable's join time keeps counting.
                    if (OnResourceStateChange != null)
                    {
                        OnResourceStateChange(this, evt);
                    }
                }
                catch
                {
                    // Timeouts, query errors and exceptions thrown by handlers all land here. The
                    // loop just goes back to the flag check, so handler exceptions are dropped
                    // silently.
                    continue;
                }
            }
            // Reached only after the flag ends the loop. The watcher is stopped and disposed on
            // this thread, not by the caller of Disable.
            watcher.Stop();
            watcher.Dispose();
        }

        /// <summary>
        /// Private member for watcher on thread for the group state change.
        /// </summary>
        private void ThreadWatcherGroupStateChange()
        {
            // Runs the same loop as the resource-state watcher, on group-state events, with its
            // own one-second wait.
            TimeSpan timeOutWatcher = TimeSpan.FromMilliseconds(WatcherWaitMilliseconds);
            // As with the resource watcher, a failed connection ends this thread at once, and
            // Enable does not learn of it.
            ManagementScope scope;
            try
            {
                scope = GetScope(Scope, Domain, Machine, Username, Password, Authentication);
            }
            catch
            {
                return;
            }
            // Subscribes to group-state events on this thread's own connection.
            ManagementEventWatcher watcher = GetEventGroupStateChange(scope);
            while (!_abortThreadGroupStateChange)
            {
                try
                {
                    watcher.Options = new EventWatcherOptions(null, timeOutWatcher, 1);
                    // Group notifications are also wrapped as EventResourceStateChange, the only
                    // event type these threads create.
                    EventResourceStateChange evt = new EventResourceStateChange(watcher.WaitForNextEvent());
                    if (OnGroupStateChange != null)
                    {
                        OnGroupStateChange(this, evt);
                    }
                }
                catch
                {
                    // Swallows timeouts and handler errors alike, so the thread keeps running
                    // until its flag is set.
                    continue;
                }
            }
            watcher.Stop();
            watcher.Dispose();
        }

        /// <summary>
        /// Private member for watcher on thread for the cluster object add.
        /// </summary>
        private void ThreadWatcherObjectAdd()
        {
            // Runs the same loop for object-add events, reading _abortThreadObjectAdd.
            TimeSpan timeOutWatcher = TimeSpan.FromMilliseconds(WatcherWaitMilliseconds);
            ManagementScope scope;
            try
            {
                scope = GetScope(Scope, Domain, Machine, Username, Password, Authentication);
            }
            catch
            {
                return;
            }
            // Subscribes to the object-add event class on this thread's own connection.
            ManagementEventWatcher watcher = GetEventClusterObjectAdd(scope);
            while (!_abortThreadObjectAdd)
            {
                try
                {
                    watcher.Options = new EventWatcherOptions(null, timeOutWatcher, 1);
                    // Added objects are delivered through the same EventResourceStateChange
                    // wrapper.
                    EventResourceStateChange evt = new EventResourceStateChange(watcher.WaitForNextEvent());
                    if (OnClusterObjectAdd != null)
                    {
                        OnClusterObjectAdd(this, evt);
                    }
                }
                catch
                {
                    continue;
                }
            }
            watcher.Stop();
            watcher.Dispose();
        }

        /// <summary>
        /// Private member for watcher on thread for the cluster object remove.
        /// </summary>
        private void ThreadWatcherObjectRemove()
        {
            // Runs the same loop for object-remove events, reading _abortThreadObjectRemove.
            TimeSpan timeOutWatcher = TimeSpan.FromMilliseconds(WatcherWaitMilliseconds);
            ManagementScope scope;
            try
            {
                scope = GetScope(Scope, Domain, Machine, Username, Password, Authentication);
            }
            catch
            {
                return;
            }
            // Subscribes to the object-remove event class on this thread's own connection.
            ManagementEventWatcher watcher = GetEventClusterObjectRemove(scope);
            while (!_abortThreadObjectRemove)
            {
                try
                {
                    watcher.Options = new EventWatcherOptions(null, timeOutWatcher, 1);
                    // Removal notifications use the same wrapper type and are passed to
                    // OnClusterObjectRemove.
                    EventResourceStateChange evt = new EventResourceStateChange(watcher.WaitForNextEvent());
                    if (OnClusterObjectRemove != null)
                    {
                        OnClusterObjectRemove(this, evt);
                    }
                }
                catch
                {
                    continue;
                }
            }
            watcher.Stop();
            watcher.Dispose();
        }

        /// <summary>
        /// How long each watcher thread waits for one event before it checks its stop flag again.
        /// </summary>
        private const int WatcherWaitMilliseconds = 1000;

        /// <summary>
        /// Non-null only from Enable until the matching Disable or Abort; the Enable, Disable and
        /// Abort methods test it for null.
        /// </summary>
        private Thread _threadObjectAdd;
        /// <summary>
        /// Written by the control methods on the caller's thread and read by the worker on every
        /// loop pass.
        /// </summary>
        private bool _abortThreadObjectAdd = false;

        /// <summary>
        /// Object-remove worker thread, with the same lifetime rules as _threadObjectAdd.
        /// </summary>
        private Thread _threadClusterObjectRemove;
        private bool _abortThreadObjectRemove = false;

        /// <summary>
        /// Group-state worker thread, controlled by the group Enable, Disable and Abort methods.
        /// </summary>
        private Thread _threadGroupStateChange;
        private bool _abortThreadGroupStateChange = false;

        /// <summary>
        /// Resource-state worker thread; its flag below is read by
        /// ThreadWatcherResourceStateChange.
        /// </summary>
        private Thread _threadResourceStateChange;
        private bool _abortThreadResourceStateChange = false;

        #endregion

        #region Internal methods

        /// <summary>
        /// Connects only when needed. Scopes from GetScope are already connected, so for the
        /// watcher threads this test usually passes. The watcher is returned without being started;
        /// the thread loop only calls WaitForNextEvent on it.
        /// </summary>
        internal ManagementEventWatcher GetEventResourceStateChange(ManagementScope scope)
        {
            if (!scope.IsConnected)
            {
                scope.Connect();
            }

            ManagementEventWatcher watcher = new ManagementEventWatcher(scope,
                new EventQuery("SELECT * FROM MSCluster_EventResourceStateChange"));
            return watcher;
        }

        /// <summary>
        /// Same pattern for group-state notifications.
        /// </summary>
        internal ManagementEventWatcher GetEventGroupStateChange(ManagementScope scope)
        {
            if (!scope.IsConnected)
            {
                scope.Connect();
            }

            ManagementEventWatcher watcher = new ManagementEventWatcher(scope,
                new EventQuery("SELECT * FROM MSCluster_EventGroupStateChange"));
            return watcher;
        }

        /// <summary>
        /// Same pattern for object-add notifications.
        /// </summary>
        internal ManagementEventWatcher GetEventClusterObjectAdd(ManagementScope scope)
        {
            if (!scope.IsConnected)
            {
                scope.Connect();
            }

            ManagementEventWatcher watcher = new ManagementEventWatcher(scope,
                new EventQuery("SELECT * FROM MSCluster_EventObjectAdd"));
            return watcher;
        }

        /// <summary>
        /// Same pattern for object-remove notifications.
        /// </summary>
        internal ManagementEventWatcher GetEventClusterObjectRemove(ManagementScope scope)
        {
            if (!scope.IsConnected)
            {
                scope.Connect();
            }

            ManagementEventWatcher watcher = new ManagementEventWatcher(scope,
                new EventQuery("SELECT * FROM MSCluster_EventObjectRemove"));
            return watcher;
        }

        /// <summary>
        /// Switches a cluster scope over to root\CIMV2 and maps the Version of the first
        /// Win32_OperatingSystem to the enum. Versions it does not recognise give Unknown.
        /// </summary>
        internal WindowsOperationSystem GetOperationSystem()
        {
            ManagementScope scope = GetScope(Scope, Domain, Machine, Username, Password, Authentication);
            // The ordinal, case-sensitive replace works because Scope always ends in
            // root\MSCluster when the Machine setter built it. For example, \\H2\root\MSCluster
            // becomes \\H2\root\CIMV2.
            scope.Path = new ManagementPath(scope.Path.ToString().Replace(@"root\MSCluster", @"root\CIMV2"));
            // Connects again, because GetScope had already connected to the cluster namespace
            // before the path changed.
            scope.Connect();
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, 
                new ObjectQuery("select * from Win32_OperatingSystem"));
            ManagementObjectCollection objs = searcher.Get();
            ManagementObject obj = null;
            // Only the first instance is used; the loop just takes it and breaks.
            foreach (ManagementObject o in objs)
            {
                obj = o;
                break;
            }

            WindowsOperationSystem os = WindowsOperationSystem.Unknown;
            if (obj != null)
            {
                // Only the first character is switched on. For example, "6.1.7601" gives "6", then
                // its first three characters "6.1" give Windows2008R2. "6.3.9600" and "10.0.17763"
                // (which starts with "1") both stay Unknown.
                switch (obj["Version"].ToString().Substring(0, 1))
                {
                    case "5":
                        // Service pack 2 is compared as the string "2" after ToString; any other
                        // service pack on a 5.x version gives Windows2003.
                        os = obj["ServicePackMajorVersion"].ToString() == "2"
                            ? WindowsOperationSystem.Windows2003R2
                            : WindowsOperationSystem.Windows2003;
                        break;
                    case "6":
                        if (obj["Version"].ToString().Substring(0, 3) == "6.0")
                        {
                            os = WindowsOperationSystem.Windows2008;
                        }
                        if (obj["Version"].ToString().Substring(0, 3) == "6.1")
                        {
                            os = WindowsOperationSystem.Windows2008R2;
                        }
                        break;
                }
            }
            return os;
        }

        /// <summary>
        /// Static, so the watcher threads and instance methods both pass in the current property
        /// values. It builds new options and a new scope on every call, so nothing is shared
        /// between calls.
        /// </summary>
        internal static ManagementScope GetScope(string scope, string domain, string machine,
            string userName, string password, AuthenticationLevel authenticationLevel)
        {
            ConnectionOptions options = new ConnectionOptions();
            options.Authentication = authenticationLevel;
            // Null credentials are skipped rather than assigned, so the ConnectionOptions defaults
            // apply.
            if (userName != null)
            {
                options.Username = userName;
            }
            if (password != null)
            {
                options.Password = password;
            }
            if (domain != null)
            {
                // Only NTLM authority syntax is built. An empty Domain is not null, so it still
                // produces "ntlmdomain:".
                options.Authority = string.Format(@"ntlmdomain:{0}", domain);
            }
            ManagementScope managementScope = new ManagementScope(scope, options);
            // Connecting here makes bad paths, unreachable hosts and rejected credentials fail in
            // the caller's try block, before any query runs.
            managementScope.Connect();
            return managementScope;
        }

        #endregion

        #region Utility methods

        /// <summary>
        /// Get a list of ManagementObject objects.
        /// </summary>
        /// <param name="searcher">The ManagementObjectSearcher object</param>
        internal static List<ManagementObject> GetManagementObjectCollection(ManagementObjectSearcher searcher)
        {
            // Runs the query and copies the results so callers can index them and test Count.
            ManagementObjectCollection queryCollection = searcher.Get();
            // The list is sized from the collection's Count before the copy.
            List<ManagementObject> objects = new List<ManagementObject>(queryCollection.Count);
            foreach (ManagementObject mo in queryCollection)
            {
                objects.Add(mo);
            }
            // Always a list, never null; an empty result gives an empty list.
            return objects;
        }

        /// <summary>
        /// Get a specific property of ManagementBaseObject object.
        /// </summary>
        /// <typeparam name="T">The type generic to use!</typeparam>
        /// <param name="queryObj">The ManagementBaseObject object origin!</param>
        /// <param name="propertyName">The specific property to use!</param>
        internal static T GetPropertyValue<T>(ManagementBaseObject queryObj, string propertyName)
        {
            // The cast is a plain unbox or reference cast, so the stored type must match T
            // exactly. For example, a UInt32 property read as int fails the cast and returns 0.
            try
            {
                return (T)queryObj[propertyName];
            }
            catch
            {
                // A missing property, a type mismatch, or a null value read as a value type all
                // end here with default(T).
                return default(T);
            }
        }

        /// <summary>
        /// Reads the property as T and converts the value to the enum TU.
        /// </summary>
        public static TU GetPropertyEnum<T, TU>(ManagementBaseObject queryObj, string propertyName, TU defaultValue)
        {
            TU state = defaultValue;
            try
            {
                // A property GetPropertyValue cannot read becomes default(T), for example 0 for
                // UInt32, which is then converted to TU's value 0. defaultValue comes back only
                // when Enum.ToObject itself throws.
                state = (TU)System.Enum.ToObject(typeof(TU), GetPropertyValue<T>(queryObj, propertyName));
                return state;
            }
            catch
            {
                return state;
            }
        }

        /// <summary>
        /// Converts an array property element by element. Any failure discards the partial list.
        /// </summary>
        public static TU[] GetPropertyArrayEnum<T, TU>(ManagementBaseObject queryObj, string propertyName)
        {
            List<TU> lstStatus = new List<TU>();
            try
            {
                // Each item of the T[] property is mapped to TU as GetPropertyEnum maps one value.
                foreach (T value in GetPropertyValue<T[]>(queryObj, propertyName))
                {
                    lstStatus.Add((TU)System.Enum.ToObject(typeof(TU), value));
                }
                return lstStatus.ToArray();
            }
            catch
            {
                // A missing property, a wrong array type or one bad element all return null. A
                // present but empty array returns an empty array.
                return null;
            }
        }

        #endregion
    }
}
