// Stand-in for System.Management.Automation (PowerShell), which Mono does not have: the errors
// that the stand-in shells raise.
namespace System.Management.Automation
{
    /// <summary>
    /// A terminating error of a command, as Invoke throws it.
    /// </summary>
    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message)
        {
        }
    }

    public class CommandNotFoundException : RuntimeException
    {
        public CommandNotFoundException(string commandName)
            : base("The term '" + commandName + "' is not recognized as the name of a cmdlet, function, script file, or operable program.")
        {
        }
    }

    public class ParameterBindingException : RuntimeException
    {
        public ParameterBindingException(string message) : base(message)
        {
        }
    }
}

namespace System.Management.Automation.Remoting
{
    /// <summary>
    /// The remote runspace could not reach its server.
    /// </summary>
    public class PSRemotingTransportException : RuntimeException
    {
        public PSRemotingTransportException(string message) : base(message)
        {
        }
    }
}
