namespace TeltaTia.ClusterManager
{
    using System;

    /// <summary>
    /// Error raised by the ClusterManager methods.
    /// </summary>
    public class ClusterManagerException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ClusterManagerException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public ClusterManagerException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClusterManagerException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The error that caused this one.</param>
        public ClusterManagerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
