namespace TeltaTia.ClusterManager
{
    /// <summary>
    /// Message formats of the ClusterManager errors.
    /// </summary>
    internal static class ClusterResources
    {
        /// <summary>
        /// {0} is the method, {1} the message of the error.
        /// </summary>
        internal const string Error_MethodExecute = "Error executing {0}: {1}";

        /// <summary>
        /// {0} is the parameter name.
        /// </summary>
        internal const string Error_ParamEmpty = "The parameter '{0}' cannot be empty.";

        /// <summary>
        /// {0} is the kind of object, {1} its name.
        /// </summary>
        internal const string Error_ParamNotExist = "{0} '{1}' does not exist.";
    }
}
