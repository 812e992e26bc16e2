// Stand-in for System.Management.Automation (PowerShell), which Mono does not have: only the
// members that TeltaTia's MailMonitoringUserControl calls.
using System.Collections;
using System.Collections.Generic;
using System.Security;
using System.Text;

namespace System.Management.Automation
{
    /// <summary>
    /// An object in a pipeline: a base object, or a bag of named properties.
    /// </summary>
    public class PSObject
    {
        public PSObject()
        {
            Properties = new PSMemberInfoCollection<PSPropertyInfo>();
        }

        public PSObject(object obj) : this()
        {
            BaseObject = obj;
        }

        internal object BaseObject
        {
            get;
            private set;
        }

        public PSMemberInfoCollection<PSPropertyInfo> Properties
        {
            get;
            private set;
        }

        /// <summary>
        /// The base object's text; a property bag reads as @{Name=Value; ...}.
        /// </summary>
        public override string ToString()
        {
            if (BaseObject != null) return BaseObject.ToString();

            StringBuilder text = new StringBuilder("@{");
            foreach (PSPropertyInfo property in Properties)
            {
                if (text.Length > 2) text.Append("; ");
                text.Append(property.Name).Append('=').Append(property.Value);
            }
            return text.Append('}').ToString();
        }
    }

    public abstract class PSPropertyInfo
    {
        public string Name
        {
            get;
            protected set;
        }

        public abstract object Value
        {
            get;
            set;
        }
    }

    /// <summary>
    /// A property added to a PSObject by name, holding its value as given.
    /// </summary>
    public class PSNoteProperty : PSPropertyInfo
    {
        private object value;

        public PSNoteProperty(string name, object value)
        {
            Name = name;
            this.value = value;
        }

        public override object Value
        {
            get { return value; }
            set { this.value = value; }
        }
    }

    /// <summary>
    /// A PSObject's properties in the order they were added; names match ignoring case.
    /// </summary>
    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSPropertyInfo
    {
        private readonly List<T> members = new List<T>();

        public T this[string name]
        {
            get
            {
                return members.Find(member => string.Equals(member.Name, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        public void Add(T member)
        {
            if (this[member.Name] != null)
                throw new InvalidOperationException("The member \"" + member.Name + "\" already exists.");

            members.Add(member);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return members.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return members.GetEnumerator();
        }
    }

    /// <summary>
    /// A user name and password for a remote connection.
    /// </summary>
    public class PSCredential
    {
        public PSCredential(string userName, SecureString password)
        {
            if (string.IsNullOrEmpty(userName)) throw new ArgumentNullException("userName");
            if (password == null) throw new ArgumentNullException("password");

            UserName = userName;
            Password = password;
        }

        internal string UserName
        {
            get;
            private set;
        }

        internal SecureString Password
        {
            get;
            private set;
        }
    }
}
