// Stand-in for Windows Installer running the setup's managed custom actions (Mono's installutil
// calls only the OnBefore/OnAfter hooks and passes no /InstallLoc). Usage:
//   InstallHost.exe [/u] /InstallLoc=DIR/ ASSEMBLY.dll   (the assembly comes last)
// Install runs Install then Commit (Rollback when Install fails); /u runs Uninstall.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

namespace InstallHost
{
    public class Program
    {
        public static int Main(string[] args)
        {
            bool uninstall = false;
            string assemblyPath = args[args.Length - 1];
            List<string> parameters = new List<string>();
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "/u")
                {
                    uninstall = true;
                }
                else
                {
                    parameters.Add(args[i].TrimStart('/', '-'));
                }
            }
            foreach (Type type in Assembly.LoadFrom(assemblyPath).GetTypes())
            {
                RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (run == null || !run.RunInstaller || !typeof(Installer).IsAssignableFrom(type))
                {
                    continue;
                }
                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = new InstallContext();
                foreach (string parameter in parameters)
                {
                    // Set as given: Mono's InstallContext lower-cases the values it parses.
                    installer.Context.Parameters[parameter.Split('=')[0]] = parameter.Substring(parameter.IndexOf('=') + 1);
                }
                IDictionary state = new Hashtable();
                if (uninstall)
                {
                    installer.Uninstall(state);
                    Console.WriteLine(type.Name + ": uninstalled");
                    continue;
                }
                try
                {
                    installer.Install(state);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(type.Name + ": install failed, rolling back: " + e.Message);
                    installer.Rollback(state);
                    return 1;
                }
                installer.Commit(state);
                Console.WriteLine(type.Name + ": installed");
            }
            return 0;
        }
    }
}
