namespace TeltaTia.ClusterManager
{
    using System.Management;

    /// <summary>
    /// A failover cluster (an MSCluster_Cluster instance).
    /// </summary>
    public class Cluster : ClusterObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Cluster"/> class.
        /// </summary>
        /// <param name="instance">The MSCluster_Cluster instance.</param>
        public Cluster(ManagementObject instance)
            : base(instance)
        {
        }
    }
}
