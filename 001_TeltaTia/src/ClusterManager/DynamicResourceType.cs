namespace TeltaTia.ClusterManager
{
    using System;

    /// <summary>
    /// The enumerator representing the extended Resource State
    /// </summary>
    [Serializable]
    public enum DynamicResourceType
    {
        /// <summary>
        /// undefined state
        /// </summary>
        Unknown = -1,      
    }
}
