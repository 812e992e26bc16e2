namespace TeltaTia.ClusterManager
{
    using System.Management;

    /// <summary>
    /// A resource of the cluster (an MSCluster_Resource instance).
    /// </summary>
    public class ClusterResource : ClusterObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ClusterResource"/> class.
        /// </summary>
        /// <param name="instance">The MSCluster_Resource instance.</param>
        public ClusterResource(ManagementObject instance)
            : base(instance)
        {
        }
    }
}
