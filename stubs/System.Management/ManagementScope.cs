// Stand-in for System.Management (WMI client) scopes, paths, options and queries: only the
// members that TeltaTia calls, answered by the stand-in repository (WmiRepository).

namespace System.Management
{
    /// <summary>
    /// A WMI namespace on a machine: \\machine\namespace, or a namespace on this machine.
    /// </summary>
    public class ManagementScope
    {
        #region member variables

        private ManagementPath _path;

        #endregion

        #region constructors

        public ManagementScope(string path)
            : this(path, null)
        {
        }

        /// <summary>
        /// The options carry credentials; the stand-in does not check them.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
            _path = new ManagementPath(path);
        }

        #endregion

        #region properties

        public ManagementPath Path
        {
            get
            {
                return _path;
            }
            set
            {
                _path = value;
                IsConnected = false;
            }
        }

        public bool IsConnected { get; private set; }

        internal WmiRepository Repository { get; private set; }

        internal string Namespace { get; private set; }

        #endregion

        #region methods

        /// <exception cref="ManagementException">The machine does not answer or the namespace does not exist.</exception>
        public void Connect()
        {
            WmiRepository repository = WmiRepository.Current;
            Namespace = repository.Connect(_path.ToString());
            Repository = repository;
            IsConnected = true;
        }

        #endregion
    }

    /// <summary>
    /// Credentials and authentication for a connection.
    /// </summary>
    public class ConnectionOptions
    {
        public AuthenticationLevel Authentication { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string Authority { get; set; }
    }

    /// <summary>
    /// COM authentication level of a connection.
    /// </summary>
    public enum AuthenticationLevel
    {
        Default = 0,
    }

    /// <summary>
    /// A namespace path, or a class path (namespace:class or only the class).
    /// </summary>
    public class ManagementPath
    {
        private readonly string _path;

        public ManagementPath(string path)
        {
            _path = path;
        }

        public override string ToString()
        {
            return _path;
        }
    }

    /// <summary>
    /// Context values passed along with an operation.
    /// </summary>
    public class ManagementNamedValueCollection
    {
    }

    /// <summary>
    /// Options for getting a class or an instance.
    /// </summary>
    public class ObjectGetOptions
    {
        public ObjectGetOptions(ManagementNamedValueCollection context)
        {
        }
    }

    /// <summary>
    /// A WQL data query.
    /// </summary>
    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; private set; }
    }

    /// <summary>
    /// A WQL event query.
    /// </summary>
    public class EventQuery
    {
        public EventQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; private set; }
    }

    /// <summary>
    /// An error reported by WMI.
    /// </summary>
    public class ManagementException : SystemException
    {
        internal ManagementException(string message)
            : base(message)
        {
        }
    }
}
