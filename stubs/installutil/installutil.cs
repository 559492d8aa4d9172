// Stands in for the .NET Framework's InstallUtil.exe on Linux: Mono's installutil calls Install() for /u as well, so a
// program's installer never has its Uninstall() run. Usage: mono installutil.exe [/u | /uninstall] ASSEMBLY
// Runs every public Installer class of ASSEMBLY marked [RunInstaller(true)]: install = Install() then Commit()
// (Rollback() when Install() fails), uninstall = Uninstall(). Exit code 0 on success, 1 on failure.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

internal static class InstallUtilStandIn
{
    private static int Main(string[] args)
    {
        bool uninstall = args.Any(a => a == "/u" || a == "-u" || a == "/uninstall" || a == "-uninstall");
        string path = args.LastOrDefault();
        if (path == null || path == "/u" || path == "-u" || path == "/uninstall" || path == "-uninstall")
        {
            Console.Error.WriteLine("Usage: installutil [/u] ASSEMBLY");
            return 1;
        }

        var assembly = Assembly.LoadFrom(path);
        var installers = assembly.GetTypes()
            .Where(t => typeof(Installer).IsAssignableFrom(t) && !t.IsAbstract &&
                        t.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(a => a.RunInstaller))
            .Select(t => (Installer)Activator.CreateInstance(t))
            .ToList();

        foreach (var installer in installers)
        {
            var state = new Hashtable();
            string name = installer.GetType().FullName;
            try
            {
                if (uninstall)
                {
                    installer.Uninstall(state);
                    Console.WriteLine("Uninstalled: " + name);
                    continue;
                }

                try
                {
                    installer.Install(state);
                }
                catch
                {
                    installer.Rollback(state);
                    throw;
                }

                installer.Commit(state);
                Console.WriteLine("Installed: " + name);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine((uninstall ? "Uninstall" : "Install") + " of " + name + " failed: " + ex);
                return 1;
            }
        }

        return 0;
    }
}
