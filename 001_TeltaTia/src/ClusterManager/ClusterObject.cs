namespace TeltaTia.ClusterManager
{
    using System.Management;

    /// <summary>
    /// Base of the cluster objects: the WMI instance read from root\MSCluster.
    /// </summary>
    public abstract class ClusterObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ClusterObject"/> class.
        /// </summary>
        /// <param name="instance">The WMI instance.</param>
        protected ClusterObject(ManagementObject instance)
        {
            Instance = instance;
        }

        /// <summary>
        /// The WMI instance; its methods act on the cluster object.
        /// </summary>
        public ManagementObject Instance { get; private set; }
    }

    /// <summary>
    /// enumerator to represent the quorum for the cluster
    /// </summary>
    public enum QuorumTypeEnum : int
    {
        /// <summary>
        /// Zero is Unknown, so a default value carries no quorum type.
        /// </summary>
        Unknown = 0,
        Majority = 1,
        NoMajority = 2,
    }

    /// <summary>
    /// enumerator to represent the quorum state for the cluster
    /// </summary>
    public enum FixQuorumState : int
    {
        /// <summary>
        /// Unknown and NotFixQuorumState both equal 0, so they cannot be told apart and a switch
        /// cannot hold cases for both.
        /// </summary>
        Unknown = 0,
        NotFixQuorumState = 0,
        FixQuorumState = 1,
    }
}
