using System;
using System.Collections.Generic;
using System.Management;

namespace TeltaTia.ClusterManager
{
    public class ClusterPrivateProperties : IDisposable
    {
        #region member variables

        private readonly ManagementBaseObject _instance;

        #endregion

        #region properties

        /// <summary>
        /// Instance object
        /// </summary>
        public ManagementBaseObject Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// Property data.
        /// </summary>
        public PropertyData[] PropertyData { get; internal set; }

        #endregion

        #region constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ClusterPrivateProperties"/> class.
        /// </summary>
        private ClusterPrivateProperties()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClusterPrivateProperties"/> class.
        /// </summary>
        /// <param name="queryObj">The query obj.</param>
        public ClusterPrivateProperties(ManagementObject queryObj)
            : this()
        {
            try
            {
                // If the object has no PrivateProperties or reading fails, the catch leaves
                // _instance null and PropertyData empty instead of throwing.
                _instance = ((ManagementBaseObject)(queryObj)["PrivateProperties"]);
                PropertyData = new PropertyData[_instance.Properties.Count];
                // PropertyData holds the PropertyData objects copied out of the collection, so
                // writes to them reach the instance.
                _instance.Properties.CopyTo(PropertyData, 0);
            }
            catch
            {
                PropertyData = new PropertyData[0];
            }
        }

        #endregion

        #region methods

        /// <summary>
        /// Sets the property value.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="value">The value.</param>
        public void SetPropertyValue(string propertyName, object value)
        {
            foreach (PropertyData prop in PropertyData)
            {
                // Name match is case-insensitive; every match is set and an unknown name is
                // ignored.
                if (string.Equals(prop.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    prop.Value = value;
                }
            }
        }

        /// <summary>
        /// Disposes the wrapped instance, so it must not be called while
        /// ConvertToManagementBaseObject's result is still needed.
        /// </summary>
        public void Dispose()
        {
            if (Instance != null)
            {
                Instance.Dispose();
            }
        }

        #endregion

        #region static methods

        public static ManagementBaseObject ConvertToManagementBaseObject(ClusterPrivateProperties clsprop)
        {
            // Returns the same wrapped instance, not a copy; a null Instance throws on the first
            // property write.
            ManagementBaseObject res = clsprop.Instance;
            if (clsprop.PropertyData != null)
            {
                foreach(PropertyData p in clsprop.PropertyData)
                {
                    // Pushes every value back by name so edits made through SetPropertyValue are
                    // written to the instance.
                    res[p.Name] = p.Value;
                }
            }

            return res;
        }

        #endregion
    }
}
