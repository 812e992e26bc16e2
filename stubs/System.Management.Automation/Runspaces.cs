// Stand-in for System.Management.Automation (PowerShell), which Mono does not have: only the
// members that TeltaTia's MailMonitoringUserControl calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation.Remoting;

namespace System.Management.Automation.Runspaces
{
    public enum AuthenticationMechanism
    {
        Default = 0,
        Basic = 1
    }

    internal enum RunspaceState
    {
        BeforeOpen = 0,
        Opened = 2,
        Closed = 3,
        Broken = 5
    }

    /// <summary>
    /// Where a remote runspace connects: the WS-Management URI, the shell to open there and the
    /// credential to use (null: the current user).
    /// </summary>
    public sealed class WSManConnectionInfo
    {
        public WSManConnectionInfo(Uri uri, string shellUri, PSCredential credential)
        {
            if (uri == null) throw new ArgumentNullException("uri");

            ConnectionUri = uri;
            ShellUri = shellUri;
            Credential = credential;
            OpenTimeout = 180000;
            OperationTimeout = 180000;
        }

        internal Uri ConnectionUri
        {
            get;
            private set;
        }

        internal string ShellUri
        {
            get;
            private set;
        }

        internal PSCredential Credential
        {
            get;
            private set;
        }

        public AuthenticationMechanism AuthenticationMechanism
        {
            get;
            set;
        }

        public int OpenTimeout
        {
            get;
            set;
        }

        public int OperationTimeout
        {
            get;
            set;
        }
    }

    public static class RunspaceFactory
    {
        /// <summary>
        /// A runspace on this machine.
        /// </summary>
        public static Runspace CreateRunspace()
        {
            return new Runspace(null);
        }

        /// <summary>
        /// A runspace on the remote server that the connection names.
        /// </summary>
        public static Runspace CreateRunspace(WSManConnectionInfo connectionInfo)
        {
            if (connectionInfo == null) throw new ArgumentNullException("connectionInfo");

            return new Runspace(connectionInfo);
        }
    }

    /// <summary>
    /// Where commands run: a local runspace runs them in the stand-in local shell, a remote one
    /// sends them to the stand-in Exchange server named by its connection.
    /// </summary>
    public sealed class Runspace : IDisposable
    {
        private readonly WSManConnectionInfo connectionInfo;
        private RunspaceState state = RunspaceState.BeforeOpen;
        private StandInExchangeServer server;

        internal Runspace(WSManConnectionInfo connectionInfo)
        {
            this.connectionInfo = connectionInfo;
        }

        /// <summary>
        /// A remote runspace reaches its server here; a name that no server answers for fails as
        /// an unreachable server does, and leaves the runspace broken.
        /// </summary>
        public void Open()
        {
            if (state != RunspaceState.BeforeOpen) throw new InvalidOperationException("The runspace state is not valid for this operation: " + state + ".");

            if (connectionInfo != null)
            {
                if (connectionInfo.ShellUri != StandInExchangeServer.ShellUri)
                {
                    state = RunspaceState.Broken;
                    throw new PSRemotingTransportException("Connecting to remote server " + connectionInfo.ConnectionUri.Host + " failed: the shell '" + connectionInfo.ShellUri + "' is not available there.");
                }

                server = StandInExchangeServer.Connect(connectionInfo.ConnectionUri.Host);
                if (server == null)
                {
                    state = RunspaceState.Broken;
                    throw new PSRemotingTransportException("Connecting to remote server " + connectionInfo.ConnectionUri.Host + " failed: the server name cannot be resolved or the server is unreachable.");
                }
            }

            state = RunspaceState.Opened;
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }

        internal Collection<PSObject> Invoke(CommandCollection commands)
        {
            if (state != RunspaceState.Opened) throw new InvalidOperationException("The runspace is not open.");

            List<PSObject> pipe = new List<PSObject>();
            foreach (Command command in commands)
            {
                pipe = server != null ? server.Invoke(command, pipe) : StandInLocalShell.Invoke(command, pipe);
            }

            return new Collection<PSObject>(pipe);
        }

        public void Close()
        {
            server = null;
            state = RunspaceState.Closed;
        }

        public void Dispose()
        {
            Close();
        }
    }

    /// <summary>
    /// Commands run one after another in a runspace, each one's output piped into the next.
    /// </summary>
    public sealed class Pipeline
    {
        private readonly Runspace runspace;

        internal Pipeline(Runspace runspace)
        {
            this.runspace = runspace;
            Commands = new CommandCollection();
        }

        public CommandCollection Commands
        {
            get;
            private set;
        }

        public Collection<PSObject> Invoke()
        {
            return runspace.Invoke(Commands);
        }
    }

    public sealed class CommandCollection : Collection<Command>
    {
        public void Add(string command)
        {
            Add(new Command(command, false));
        }

        public void AddScript(string scriptContents)
        {
            Add(new Command(scriptContents, true));
        }
    }

    /// <summary>
    /// A command by name, or a script; its parameters in the order given (a null name is a
    /// positional argument).
    /// </summary>
    public sealed class Command
    {
        internal Command(string command, bool isScript)
        {
            CommandText = command;
            IsScript = isScript;
            Parameters = new List<CommandParameter>();
        }

        internal string CommandText
        {
            get;
            private set;
        }

        internal bool IsScript
        {
            get;
            private set;
        }

        internal List<CommandParameter> Parameters
        {
            get;
            private set;
        }
    }

    internal sealed class CommandParameter
    {
        public CommandParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name
        {
            get;
            private set;
        }

        public object Value
        {
            get;
            private set;
        }
    }
}
