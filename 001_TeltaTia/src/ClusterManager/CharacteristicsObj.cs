namespace TeltaTia.ClusterManager
{
    #region Resource Characteristics

    /// <summary>
    /// Describes the characteristics for the cluster resource
    /// </summary>
    public enum CharacteristicsResource : int
    {
        /// <summary>
        /// The values are single bits, so they combine with OR; for example Quorum | LocalQuorum is
        /// 0x5. Zero means no characteristic is set.
        /// </summary>
        Unknown = 0x00000000,
        Quorum = 0x00000001,
      	DeleteRequiresAllNodes = 0x00000002,
     	LocalQuorum = 0x00000004,
     	/// <summary>
     	/// Bits 0x08 and 0x20 are not named, so a combined value may contain bits with no member
     	/// name.
     	/// </summary>
     	RequiresStateChangeReason = 0x00000010,
	   SingleClusterInstance = 0x00000040,
		SingleGroupInstance = 0x00000080,
    }

    /// <summary>
    /// The CharacteristicsResourceType has the same semantics
    /// </summary>
    public enum CharacteristisResourceType : int
    {
        /// <summary>
        /// Uses the same bit values as CharacteristicsResource for the shared names, so values can
        /// be converted between the two by cast.
        /// </summary>
        Unknown = 0x00000000,
        Quorum = 0x00000001,
      	DeleteRequiresAllNodes = 0x00000002,
     	SingleClusterInstance = 0x00000040,
		SingleGroupInstance = 0x00000080,
    }

    #endregion

    #region    Group characteristics

    /// <summary>
    /// Describes the characteristics for the cluster group
    /// </summary>
    public enum CharacteristicsGroup : int
    {
        /// <summary>
        /// The shared names keep the same bits as the resource characteristics, but 0x02 is named
        /// RequiresAllNodes here.
        /// </summary>
        Unknown = 0x00000000,
        RequiresAllNodes = 0x00000002,
        RequiresStateChangeReason = 0x00000010,
        SingleClusterInstance = 0x00000040,
        SingleGroupInstance = 0x00000080,
    }
    #endregion
    
    #region Node Characteristics

    /// <summary>
    /// Describes the characteristics for the cluster node
    /// </summary>
    public enum CharacteristicsNode : int
    {
        /// <summary>
        /// The node characteristics reuse the resource bit values and have no Quorum bit.
        /// </summary>
        Unknown = 0x00000000,
        DeleteRequiresAllNodes = 0x00000002,
        RequiresStateChangeReason = 0x00000010,
		SingleClusterInstance = 0x00000040,
		SingleGroupInstance = 0x00000080,
    }
    #endregion

    #region Network Characteristics

    /// <summary>
    /// Describes the characteristics for the cluster network
    /// </summary>
    public enum CharacteristisNetwork : int
    {
        /// <summary>
        /// These are the same bit values as CharacteristicsNode, so a value can be cast between the
        /// two.
        /// </summary>
        Unknown = 0x00000000,
        DeleteRequiresAllNodes = 0x00000002,
        RequiresStateChangeReason = 0x00000010,
        SingleClusterInstance = 0x00000040,
        SingleGroupInstance = 0x00000080
    }
    #endregion
}
