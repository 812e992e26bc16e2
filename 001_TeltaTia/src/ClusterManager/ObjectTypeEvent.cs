namespace TeltaTia.ClusterManager
{
    /// <summary>
    /// To define the type of the object that have events
    /// </summary>
    public enum ObjectTypeEvent : int
    {
        /// <summary>
        /// The numbers follow the order of the object kinds from handle to quorum; only Unknown is
        /// negative.
        /// </summary>
        Unknown = -1,
        Handle = 0,          //< handle events
        Cluster = 1,         //< cluster events
        Node = 2,            //< node events (from nodes)
        Group = 3,           //< resource group events
        Resources = 4,       //< resource events
        ResourceType = 5,    //< resource type events
        Network = 6,         //< network events
        NetworkInterface = 7,//< network interface events
        Registry = 8,        //< registry events
        Quorum = 9,          //< quorum events   
    }
}
