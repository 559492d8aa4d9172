// Stand-in for System.DirectoryServices.AccountManagement (see the project file).
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]
[assembly: AssemblyFileVersion("4.0.0.0")]
[assembly: AssemblyTitle("System.DirectoryServices.AccountManagement")]
