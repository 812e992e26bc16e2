namespace TeltaTia.ClusterManager
{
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
