namespace TeltaTia.ClusterManager
{
    using System.Management;

    /// <summary>
    /// A cluster event received by a watcher: a state change of a group or a resource, or an
    /// object added or removed.
    /// </summary>
    public class EventResourceStateChange
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EventResourceStateChange"/> class.
        /// </summary>
        /// <param name="instance">The event object returned by WaitForNextEvent.</param>
        public EventResourceStateChange(ManagementBaseObject instance)
        {
            Instance = instance;
        }

        /// <summary>
        /// The WMI event object (EventObjectName, EventObjectType, EventNewState).
        /// </summary>
        public ManagementBaseObject Instance { get; private set; }
    }
}
