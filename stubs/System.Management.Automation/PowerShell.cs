// Stand-in for System.Management.Automation (PowerShell), which Mono does not have: only the
// members that TeltaTia's MailMonitoringUserControl calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    /// <summary>
    /// Runs a PSCommand in a runspace.
    /// </summary>
    public sealed class PowerShell : IDisposable
    {
        private bool disposed;

        private PowerShell()
        {
            Commands = new PSCommand();
        }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public Runspace Runspace
        {
            get;
            set;
        }

        public PSCommand Commands
        {
            get;
            set;
        }

        /// <summary>
        /// Runs the commands in the open runspace, each one's output piped into the next; the
        /// first error ends the run and is thrown.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            if (disposed) throw new ObjectDisposedException("PowerShell");
            if (Runspace == null) throw new InvalidOperationException("A runspace must be set before the command is invoked.");
            if (Commands.Commands.Count == 0) throw new InvalidOperationException("No commands are specified.");

            return Runspace.Invoke(Commands.Commands);
        }

        /// <summary>
        /// Invoke runs to its end before it returns, so there is no running command to stop.
        /// </summary>
        public void Stop()
        {
            if (disposed) throw new ObjectDisposedException("PowerShell");
        }

        public void Dispose()
        {
            disposed = true;
        }
    }

    /// <summary>
    /// A pipeline of commands; parameters and arguments go to the last command added.
    /// </summary>
    public sealed class PSCommand
    {
        public PSCommand()
        {
            Commands = new CommandCollection();
        }

        public CommandCollection Commands
        {
            get;
            private set;
        }

        public PSCommand AddCommand(string command)
        {
            Commands.Add(command);
            return this;
        }

        public PSCommand AddParameter(string parameterName, object value)
        {
            LastCommand().Parameters.Add(new CommandParameter(parameterName, value));
            return this;
        }

        public PSCommand AddArgument(object value)
        {
            LastCommand().Parameters.Add(new CommandParameter(null, value));
            return this;
        }

        private Command LastCommand()
        {
            if (Commands.Count == 0) throw new InvalidOperationException("A command is required to add a parameter. A command must be added to the PowerShell instance before adding a parameter.");

            return Commands[Commands.Count - 1];
        }
    }
}
