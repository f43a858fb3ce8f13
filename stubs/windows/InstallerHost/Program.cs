// Stand-in for Windows Installer's managed custom-action runner: loads the assembly, creates its
// [RunInstaller(true)] installers, gives each an InstallContext with the command line's parameters
// (name=value, the value as given) and calls Install then Commit (Rollback when Install throws), or
// Uninstall with /u.
// Usage: mono InstallerHost.exe ASSEMBLY [/u] [name=value ...]
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

static class InstallerHost
{
    static int Main(string[] args)
    {
        bool uninstall = args.Contains("/u");
        var context = new InstallContext(null, args.Skip(1).Where(a => a != "/u").ToArray());
        // Mono's InstallContext lowercases the values too; Windows Installer keeps them as given.
        foreach (string arg in args.Skip(1).Where(a => a.Contains("=")))
            context.Parameters[arg.Substring(0, arg.IndexOf('=')).TrimStart('/', '-')] = arg.Substring(arg.IndexOf('=') + 1);
        foreach (Type type in Assembly.LoadFrom(args[0]).GetTypes())
        {
            var attribute = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
            if (attribute == null || !attribute.RunInstaller || !typeof(Installer).IsAssignableFrom(type))
                continue;
            var installer = (Installer)Activator.CreateInstance(type);
            installer.Context = context;
            var state = new Hashtable();
            try
            {
                if (uninstall)
                    installer.Uninstall(null);
                else
                {
                    try { installer.Install(state); }
                    catch { installer.Rollback(state); throw; }
                    installer.Commit(state);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine((uninstall ? "Uninstall" : "Install") + " failed: " + e.GetType().Name + ": " + e.Message);
                return 1;
            }
            Console.WriteLine(type.FullName + (uninstall ? ": uninstalled" : ": installed"));
        }
        return 0;
    }
}
