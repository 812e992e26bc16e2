// Stand-in for System.Management (WMI client) objects, classes, properties and searchers: only the
// members that TeltaTia calls, answered by the stand-in repository (WmiRepository).

using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// A WMI object: a class name and named property values (embedded objects and arrays
    /// included).
    /// </summary>
    public class ManagementBaseObject : IDisposable
    {
        #region member variables

        private readonly List<string> _names = new List<string>();
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        #endregion

        #region constructors

        internal ManagementBaseObject(string className)
        {
            ClassName = className;
        }

        #endregion

        #region properties

        internal string ClassName { get; private set; }

        /// <exception cref="ManagementException">Reading a property the object does not have.</exception>
        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!_values.TryGetValue(propertyName, out value))
                {
                    throw new ManagementException("Not found: " + propertyName);
                }
                return value;
            }
            set
            {
                if (!_values.ContainsKey(propertyName))
                {
                    _names.Add(propertyName);
                }
                _values[propertyName] = value;
            }
        }

        public PropertyDataCollection Properties
        {
            get
            {
                return new PropertyDataCollection(this, _names);
            }
        }

        #endregion

        #region methods

        public void Dispose()
        {
        }

        internal bool HasProperty(string propertyName)
        {
            return _values.ContainsKey(propertyName);
        }

        /// <summary>
        /// Copies the given properties (all when null) into target; embedded objects and arrays
        /// are copied too, so the copy shares nothing with this object.
        /// </summary>
        internal void CopyTo(ManagementBaseObject target, string[] names)
        {
            foreach (string name in names ?? _names.ToArray())
            {
                object value;
                if (_values.TryGetValue(name, out value))
                {
                    ManagementBaseObject embedded = value as ManagementBaseObject;
                    if (embedded != null)
                    {
                        ManagementBaseObject copy = new ManagementBaseObject(embedded.ClassName);
                        embedded.CopyTo(copy, null);
                        value = copy;
                    }
                    else if (value is Array)
                    {
                        value = ((Array)value).Clone();
                    }
                    target[_names.Find(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))] = value;
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// A copy of a repository instance, as a query or GetInstances returns it.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        #region member variables

        private readonly ManagementBaseObject _source;

        #endregion

        #region constructors

        internal ManagementObject(string className)
            : base(className)
        {
        }

        internal ManagementObject(WmiRepository repository, string ns, ManagementBaseObject source, string[] names)
            : base(source.ClassName)
        {
            Repository = repository;
            Namespace = ns;
            _source = source;
            source.CopyTo(this, names);
        }

        #endregion

        #region properties

        internal WmiRepository Repository { get; set; }

        internal string Namespace { get; set; }

        #endregion

        #region methods

        /// <summary>
        /// An empty parameter object; InvokeMethod reads the parameters the method takes.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject("__PARAMETERS");
        }

        /// <summary>
        /// Runs the method on the repository instance this object was copied from (on the class
        /// for a ManagementClass). The methods have no out parameters, so the result is null.
        /// </summary>
        /// <exception cref="ManagementException">The method or an object it names does not exist.</exception>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            Bind();
            Repository.InvokeMethod(Namespace, ClassName, _source, methodName, inParameters);
            return null;
        }

        internal virtual void Bind()
        {
        }

        #endregion
    }

    /// <summary>
    /// Options of a method call.
    /// </summary>
    public class InvokeMethodOptions
    {
    }

    /// <summary>
    /// A WMI class: its instances (and its static methods).
    /// </summary>
    public class ManagementClass : ManagementObject
    {
        #region member variables

        private readonly ManagementScope _scope;

        #endregion

        #region constructors

        /// <summary>
        /// A class path namespace:class, such as \\NODE1\root\MSCluster:MSCluster_Resource.
        /// </summary>
        public ManagementClass(string path)
            : base(path.Substring(path.IndexOf(':') + 1))
        {
            _scope = new ManagementScope(path.Substring(0, Math.Max(path.IndexOf(':'), 0)));
        }

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
            : base(path.ToString())
        {
            _scope = scope;
        }

        #endregion

        #region methods

        /// <exception cref="ManagementException">The scope cannot be connected.</exception>
        public ManagementObjectCollection GetInstances()
        {
            Bind();
            return new ManagementObjectCollection(Repository.GetInstances(Namespace, ClassName));
        }

        internal override void Bind()
        {
            if (!_scope.IsConnected)
            {
                _scope.Connect();
            }
            Repository = _scope.Repository;
            Namespace = _scope.Namespace;
        }

        #endregion
    }

    /// <summary>
    /// One property of an object; its value is read from and written to the object.
    /// </summary>
    public class PropertyData
    {
        private readonly ManagementBaseObject _owner;

        internal PropertyData(ManagementBaseObject owner, string name)
        {
            _owner = owner;
            Name = name;
        }

        public string Name { get; private set; }

        public object Value
        {
            get
            {
                return _owner[Name];
            }
            set
            {
                _owner[Name] = value;
            }
        }
    }

    /// <summary>
    /// The properties of an object.
    /// </summary>
    public class PropertyDataCollection
    {
        private readonly ManagementBaseObject _owner;
        private readonly List<string> _names;

        internal PropertyDataCollection(ManagementBaseObject owner, List<string> names)
        {
            _owner = owner;
            _names = names;
        }

        public int Count
        {
            get
            {
                return _names.Count;
            }
        }

        public void CopyTo(PropertyData[] propertyArray, int index)
        {
            foreach (string name in _names)
            {
                propertyArray[index++] = new PropertyData(_owner, name);
            }
        }
    }

    /// <summary>
    /// The objects a query or GetInstances returned.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public int Count
        {
            get
            {
                return _objects.Count;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }
    }

    /// <summary>
    /// Runs a WQL query in a scope.
    /// </summary>
    public class ManagementObjectSearcher
    {
        private readonly ManagementScope _scope;
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _scope = scope;
            _query = query;
        }

        /// <exception cref="ManagementException">The scope cannot be connected or the query is invalid.</exception>
        public ManagementObjectCollection Get()
        {
            if (!_scope.IsConnected)
            {
                _scope.Connect();
            }
            return new ManagementObjectCollection(_scope.Repository.ExecQuery(_scope.Namespace, _query.QueryString));
        }
    }
}
