using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Xml.Linq;
using TeltaTia.ClusterManager;
using Xunit;
using CM = TeltaTia.ClusterManager.ClusterManager;

namespace TeltaTia.Tests
{
    /// <summary>
    /// The cluster library against the stand-in WMI; each test works on its own copy of the
    /// repository (WMI_REPOSITORY), machine NODE1.
    /// </summary>
    public class ClusterManagerTests : IDisposable
    {
        private readonly string _previous = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
        private readonly string _file = Path.Combine(Path.GetTempPath(), "wmi-" + Guid.NewGuid().ToString("N") + ".xml");

        public ClusterManagerTests()
        {
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(ManagementScope).Assembly.Location), "wmi-repository.xml"), _file);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", _file);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", _previous);
            File.Delete(_file);
        }

        private static CM Connected()
        {
            CM cm = new CM { Machine = "NODE1" };
            cm.Connect();
            return cm;
        }

        private static string Name(ClusterObject obj)
        {
            return (string)obj.Instance["Name"];
        }

        private static StateGroupResources State(ManagementBaseObject obj, string property = "State")
        {
            return CM.GetPropertyEnum<UInt32, StateGroupResources>(obj, property, StateGroupResources.StateUnknown);
        }

        #region Connect

        [Theory]
        [InlineData("6.1.7601", "1", WindowsOperationSystem.Windows2008R2)]
        [InlineData("6.0.6002", "2", WindowsOperationSystem.Windows2008)]
        [InlineData("5.2.3790", "2", WindowsOperationSystem.Windows2003R2)]
        [InlineData("5.2.3790", "1", WindowsOperationSystem.Windows2003)]
        [InlineData("6.3.9600", "0", WindowsOperationSystem.Unknown)]
        public void Connect_FindsClusterAndDetectsOs(string version, string servicePack, WindowsOperationSystem expected)
        {
            XDocument data = XDocument.Load(_file);
            XElement os = data.Descendants("instance").Single(i => (string)i.Attribute("class") == "Win32_OperatingSystem");
            os.Elements().Single(p => (string)p.Attribute("name") == "Version").Value = version;
            os.Elements().Single(p => (string)p.Attribute("name") == "ServicePackMajorVersion").Value = servicePack;
            data.Save(_file);

            using (CM cm = Connected())
            {
                Assert.Equal(expected, cm.OperationSystem);
            }
        }

        [Fact]
        public void Connect_UnreachableMachineIsWrapped_LocalMachineConnects()
        {
            using (CM local = new CM { Machine = Environment.MachineName })
            {
                local.Connect();
                Assert.Equal(@"root\MSCluster", local.Scope);
            }
            using (CM cm = new CM { Machine = "NOSUCHHOST" })
            {
                ClusterManagerException ex = Assert.Throws<ClusterManagerException>(() => cm.Connect());
                Assert.IsType<ManagementException>(ex.InnerException.InnerException);
                Assert.IsType<ManagementException>(Assert.Throws<ClusterManagerException>(() => cm.GetGroups()).InnerException);
                Assert.False(cm.GroupExist("FS01"));
            }
        }

        #endregion

        #region Groups, resources, nodes

        [Fact]
        public void Lists_GroupsResourcesNodesAndTheirNames()
        {
            using (CM cm = Connected())
            {
                Assert.Equal(new[] { "Cluster Group", "FS01" }, cm.GetGroupNames());
                Assert.Equal(cm.GetGroupNames(), cm.GetGroups().Select(Name));
                Assert.Equal(new[] { "Cluster Name", "Cluster IP Address", "Disk Q:", "FS01 Name", "Disk R:", "FS01 Share" },
                    cm.GetResourceNames());
                Assert.Equal(cm.GetResourceNames(), cm.GetResources().Select(Name));
                Assert.Equal(new[] { "NODE1", "NODE2" }, cm.GetNodeNames());
                Assert.Equal(cm.GetNodeNames(), cm.GetNodes().Select(Name));
            }
        }

        [Fact]
        public void GetByName_AndExistChecks()
        {
            using (CM cm = Connected())
            {
                Assert.Equal("FS01", Name(cm.GetGroup("FS01")));
                Assert.Null(cm.GetGroup("Nope"));
                Assert.True(cm.GroupExist("FS01"));
                Assert.False(cm.GroupExist("Nope"));
                Assert.Equal("Physical Disk", cm.GetResource("Disk Q:").Instance["Type"]);
                Assert.Null(cm.GetResource("Nope"));
                Assert.True(cm.ResourceExist("Disk Q:"));
                Assert.False(cm.ResourceExist("Nope"));
                Assert.Equal("NODE2", Name(cm.GetNode("NODE2")));
                Assert.Null(cm.GetNode("Nope"));
            }
        }

        [Fact]
        public void TakeOfflineAndBringOnline_GroupsAndResources()
        {
            using (CM cm = Connected())
            {
                cm.TakeGroupOffline("FS01", 10);
                Assert.Equal(StateGroupResources.Offline, State(cm.GetGroup("FS01").Instance));
                Assert.Equal(StateGroupResources.Online, State(cm.GetGroup("Cluster Group").Instance));
                cm.BringGroupOnline("FS01", 10);
                Assert.Equal(StateGroupResources.Online, State(cm.GetGroup("FS01").Instance));

                cm.TakeResourceOffline("Disk R:");
                Assert.Equal(StateGroupResources.Offline, State(cm.GetResource("Disk R:").Instance));
                cm.BringResourceOnline("Disk R:");
                Assert.Equal(StateGroupResources.Online, State(cm.GetResource("Disk R:").Instance));
            }
        }

        [Fact]
        public void CreateAndDeleteResource()
        {
            using (CM cm = Connected())
            {
                ClusterResource created = cm.CreateResource("FS01", "FS01 Share2", "File Share");
                Assert.Equal("FS01 Share2", Name(created));
                Assert.Equal(StateGroupResources.Offline, State(created.Instance));
                Assert.Throws<ClusterManagerException>(() => cm.CreateResource("FS01", "FS01 Share2", "File Share"));
                Assert.Throws<ClusterManagerException>(() => cm.CreateResource("Nope", "Other", "File Share"));

                cm.DeleteResource(created);
                Assert.False(cm.ResourceExist("FS01 Share2"));
                cm.DeleteResource("FS01 Share");
                Assert.False(cm.ResourceExist("FS01 Share"));
                Assert.Empty(cm.GetPossibleOwnerNodeNamesByResource("FS01 Share"));
                Assert.Throws<ClusterManagerException>(() => cm.DeleteResource("FS01 Share"));
            }
        }

        [Fact]
        public void PossibleOwners_ListAndAdd_NotBefore2008()
        {
            using (CM cm = Connected())
            {
                Assert.Equal(new[] { "NODE1", "NODE2" }, cm.GetPossibleOwnerNodeNamesByResource("Disk Q:"));
                Assert.Equal(new[] { "NODE1", "NODE2" }, cm.GetPossibleOwnerNodesByResource("Disk Q:").Select(Name));
                cm.AddPossibleOwnerToResource("FS01 Share", new[] { "NODE2" });
                Assert.Equal(new[] { "NODE1", "NODE2" }, cm.GetPossibleOwnerNodeNamesByResource("FS01 Share"));
                Assert.Throws<ClusterManagerException>(() => cm.AddPossibleOwnerToResource("FS01 Share", "NODE9"));
            }
            // Without Connect the OS is Unknown, older than Windows 2008: nothing is added.
            using (CM cm = new CM { Machine = "NODE1" })
            {
                cm.AddPossibleOwnerToResource("Disk R:", "NODE1");
                Assert.Empty(cm.GetPossibleOwnerNodeNamesByResource("Disk R:"));
            }
        }

        [Fact]
        public void Dependencies_ListAndAdd()
        {
            using (CM cm = Connected())
            {
                Assert.Equal(new[] { "Cluster Name" }, cm.GetDependentResourceNamesByResource("Cluster IP Address"));
                Assert.Equal(new[] { "Cluster Name" }, cm.GetDependentResourcesByResource("Cluster IP Address").Select(Name));
                // AddDependency makes the resource it runs on depend on each resource named.
                cm.SetDependentResourcesByResource(cm.GetResource("FS01 Name"), new[] { "Disk R:" });
                Assert.Equal(new[] { "FS01 Share", "FS01 Name" }, cm.GetDependentResourceNamesByResource("Disk R:"));
                Assert.Throws<ClusterManagerException>(() =>
                    cm.SetDependentResourcesByResource(cm.GetResource("FS01 Name"), new[] { "Nope" }));
            }
        }

        [Fact]
        public void OwnerNodeOfResource()
        {
            using (CM cm = Connected())
            {
                Assert.Equal("NODE2", cm.GetOwnerNodeOfResource("Disk R:"));
                Assert.Equal("NODE1", cm.GetOwnerNodeOfResource("Disk Q:"));
                Assert.Equal(string.Empty, cm.GetOwnerNodeOfResource("Nope"));
            }
        }

        #endregion

        #region Watchers

        [Theory]
        [InlineData("group state")]
        [InlineData("resource state")]
        [InlineData("object add")]
        [InlineData("object remove")]
        public void Watcher_DeliversItsEvent_UntilDisabled(string watcher)
        {
            List<EventResourceStateChange> events = new List<EventResourceStateChange>();
            ResourceStateChangeEventHandler handler = (sender, e) => { lock (events) { events.Add(e); } };
            using (CM cm = Connected())
            {
                Action disable, change, changeAgain;
                string name;
                StateGroupResources state;
                switch (watcher)
                {
                    case "group state":
                        cm.OnGroupStateChange += handler;
                        cm.EnableWatcherGroupStateChange();
                        disable = () => cm.DisableWatcherGroupStateChange(100);
                        change = () => cm.TakeGroupOffline("FS01", 10);
                        changeAgain = () => cm.BringGroupOnline("FS01", 10);
                        name = "FS01";
                        state = StateGroupResources.Offline;
                        break;
                    case "resource state":
                        cm.OnResourceStateChange += handler;
                        cm.EnableWatcherResourceStateChange();
                        disable = () => cm.DisableWatcherResourceStateChange(100);
                        change = () => cm.TakeResourceOffline("Disk R:");
                        changeAgain = () => cm.BringResourceOnline("Disk R:");
                        name = "Disk R:";
                        state = StateGroupResources.Offline;
                        break;
                    case "object add":
                        cm.OnClusterObjectAdd += handler;
                        cm.EnableWatcherClusterObjectAdd();
                        disable = () => cm.DisableWatcherClusterObjectAdd(100);
                        change = () => cm.CreateResource("FS01", "Share A", "File Share");
                        changeAgain = () => cm.CreateResource("FS01", "Share B", "File Share");
                        name = "Share A";
                        state = StateGroupResources.Offline;
                        break;
                    default:
                        cm.OnClusterObjectRemove += handler;
                        cm.EnableWatcherClusterObjectRemove();
                        disable = () => cm.DisableWatcherClusterObjectRemove(100);
                        change = () => cm.DeleteResource("FS01 Share");
                        changeAgain = () => cm.DeleteResource("Disk R:");
                        name = "FS01 Share";
                        state = StateGroupResources.Online;
                        break;
                }
                // The watcher thread subscribes on its first wait.
                Thread.Sleep(1000);
                change();
                Assert.True(SpinWait.SpinUntil(() => { lock (events) { return events.Count > 0; } }, 5000));
                ManagementBaseObject evt = events[0].Instance;
                Assert.Equal(name, evt["EventObjectName"]);
                Assert.Equal(watcher == "group state" ? ObjectTypeEvent.Group : ObjectTypeEvent.Resources,
                    CM.GetPropertyEnum<UInt32, ObjectTypeEvent>(evt, "EventObjectType", ObjectTypeEvent.Unknown));
                Assert.Equal(state, State(evt, "EventNewState"));

                disable();
                changeAgain();
                Thread.Sleep(300);
                Assert.Single(events);
            }
        }

        [Fact]
        public void Watcher_StopsWithoutCrashOrHang_WhenClusterUnreachableOrDisabledFromItsHandler()
        {
            // An unreachable cluster ends the watcher thread, not the process.
            using (CM unreachable = new CM { Machine = "NOSUCH" })
            {
                unreachable.EnableWatcherGroupStateChange();
                Thread.Sleep(500);
                unreachable.DisableWatcherGroupStateChange(100);
            }

            // Disable called by a handler on the watcher thread itself returns.
            using (CM cm = Connected())
            using (ManualResetEvent returned = new ManualResetEvent(false))
            {
                cm.OnResourceStateChange += (sender, e) =>
                {
                    cm.DisableWatcherResourceStateChange(100);
                    returned.Set();
                };
                cm.EnableWatcherResourceStateChange();
                Thread.Sleep(1000);
                cm.TakeResourceOffline("Disk R:");

                Assert.True(returned.WaitOne(5000));
            }
        }

        #endregion

        #region Helpers

        [Fact]
        public void PrivateProperties_SetAndConvertBack()
        {
            using (CM cm = Connected())
            using (ClusterPrivateProperties props = new ClusterPrivateProperties(cm.GetResource("FS01 Share").Instance))
            {
                Assert.Equal(new[] { "ShareName", "Path", "MaxUsers" }, props.PropertyData.Select(p => p.Name));
                props.SetPropertyValue("sharename", "docs");
                props.SetPropertyValue("NoSuchProperty", "x");
                ManagementBaseObject converted = ClusterPrivateProperties.ConvertToManagementBaseObject(props);
                Assert.Equal("docs", converted["ShareName"]);
                Assert.Equal(100u, converted["MaxUsers"]);
                // A node has no PrivateProperties.
                Assert.Empty(new ClusterPrivateProperties(cm.GetNode("NODE1").Instance).PropertyData);
            }
        }

        [Fact]
        public void EnumHelpers_MapValueAndArray()
        {
            using (CM cm = Connected())
            {
                ManagementObject node = cm.GetNode("NODE1").Instance;
                Assert.Equal(NodeState.Up, CM.GetPropertyEnum<UInt32, NodeState>(node, "State", NodeState.Unknown));
                Assert.Equal(NodeState.Unknown, CM.GetPropertyEnum<string, NodeState>(node, "State", NodeState.Unknown));
                Assert.Equal(new[] { PowerCapacity.Enabled, PowerCapacity.PowerStateSettable },
                    CM.GetPropertyArrayEnum<UInt16, PowerCapacity>(node, "PowerManagementCapabilities"));
                Assert.Null(CM.GetPropertyArrayEnum<UInt16, PowerCapacity>(node, "Missing"));
            }
        }

        #endregion

        #region Error paths

        [Fact]
        public void EmptyParametersAndMissingObjects_Throw()
        {
            using (CM cm = Connected())
            {
                ClusterResource disk = cm.GetResource("Disk R:");
                Action[] calls =
                {
                    () => cm.GetGroup(""), () => cm.GroupExist(null), () => cm.BringGroupOnline("", 1),
                    () => cm.GetResource(null), () => cm.CreateResource("FS01", "", "File Share"),
                    () => cm.DeleteResource((ClusterResource)null), () => cm.TakeResourceOffline(""),
                    () => cm.AddPossibleOwnerToResource(disk, ""), () => cm.SetDependentResourcesByResource(disk, new string[0]),
                    () => cm.GetNode(""), () => cm.GetOwnerNodeOfResource(null),
                };
                foreach (Action call in calls)
                {
                    Assert.Contains("cannot be empty", Assert.Throws<ClusterManagerException>(call).Message);
                }

                Assert.Equal("Group 'Nope' does not exist.",
                    Assert.Throws<ClusterManagerException>(() => cm.TakeGroupOffline("Nope", 1)).InnerException.Message);
                Assert.Equal("Resource 'Nope' does not exist.",
                    Assert.Throws<ClusterManagerException>(() => cm.BringResourceOnline("Nope")).InnerException.Message);
            }
        }

        [Theory]
        [InlineData(@"Share \srv\data")]
        [InlineData(@"O'Neil's \ Share")]
        public void NamesWithQuotesAndBackslashes(string name)
        {
            using (CM cm = Connected())
            {
                cm.CreateResource("FS01", name, "File Share");
                Assert.True(cm.ResourceExist(name));
                cm.BringResourceOnline(name);
                Assert.Equal(StateGroupResources.Online, State(cm.GetResource(name).Instance));
                cm.AddPossibleOwnerToResource(name, "NODE2");
                Assert.Equal(new[] { "NODE2" }, cm.GetPossibleOwnerNodeNamesByResource(name));
                cm.SetDependentResourcesByResource(cm.GetResource("FS01 Name"), new[] { name });
                Assert.Equal(new[] { "FS01 Name" }, cm.GetDependentResourceNamesByResource(name));
                cm.DeleteResource(name);
                Assert.False(cm.ResourceExist(name));
            }
        }

        #endregion
    }
}
