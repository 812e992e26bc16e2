namespace TeltaTia
{
    /// <summary>
    /// A data collection service managed by this console: the machine it runs on and its install
    /// folder.
    /// </summary>
    public class ServiceItem
    {
        public string MachineName
        {
            get;
            set;
        }

        public string ServiceFolder
        {
            get;
            set;
        }
    }
}
