using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("TeltaTia")]
[assembly: AssemblyProduct("TeltaTia")]

// The tests reach the panel's internal helpers and the main form's menu.
[assembly: InternalsVisibleTo("TeltaTia.Tests")]
