namespace TeltaTia.ClusterManager
{
    using System.Management;

    /// <summary>
    /// A node of the cluster (an MSCluster_Node instance).
    /// </summary>
    public class ClusterNode : ClusterObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ClusterNode"/> class.
        /// </summary>
        /// <param name="instance">The MSCluster_Node instance.</param>
        public ClusterNode(ManagementObject instance)
            : base(instance)
        {
        }
    }
}
