namespace TeltaTia.ClusterManager
{
    using System.Management;

    /// <summary>
    /// A resource group of the cluster (an MSCluster_ResourceGroup instance).
    /// </summary>
    public class ClusterGroup : ClusterObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ClusterGroup"/> class.
        /// </summary>
        /// <param name="instance">The MSCluster_ResourceGroup instance.</param>
        public ClusterGroup(ManagementObject instance)
            : base(instance)
        {
        }
    }
}
