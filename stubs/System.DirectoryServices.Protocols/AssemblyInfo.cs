// Stand-in for System.DirectoryServices.Protocols (see the project file).
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]
[assembly: AssemblyFileVersion("4.0.0.0")]
[assembly: AssemblyTitle("System.DirectoryServices.Protocols")]
