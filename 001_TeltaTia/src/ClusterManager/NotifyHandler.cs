namespace TeltaTia.ClusterManager
{
    /// <summary>
    /// Event handler delagate for the resource state change
    /// </summary>
    /// <param name="sender">sender</param>
    /// <param name="ev">State change information</param>
    public delegate void ResourceStateChangeEventHandler(object sender, EventResourceStateChange ev);
}
