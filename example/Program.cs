// The setup host's part, for running the installer where no setup host can: loads
// CustomInstallAction.dll from this program's folder, creates each public Installer marked
// [RunInstaller(true)], gives it the command line's /NAME=value parameters as they are, and calls
// Install and then Commit with one state dictionary.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;

namespace SetupHost
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                Assembly assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CustomInstallAction.dll"));
                foreach (Type type in assembly.GetExportedTypes())
                {
                    var runInstaller = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                    if (!typeof(Installer).IsAssignableFrom(type) || runInstaller == null || !runInstaller.RunInstaller)
                        continue;
                    var installer = (Installer)Activator.CreateInstance(type);
                    installer.Context = new InstallContext();
                    foreach (string arg in args)
                    {
                        int equals = arg.IndexOf('=');
                        if (arg.StartsWith("/") && equals > 1)
                            installer.Context.Parameters[arg.Substring(1, equals - 1)] = arg.Substring(equals + 1);
                    }
                    var state = new Hashtable();
                    installer.Install(state);
                    installer.Commit(state);
                }
                Console.WriteLine("installed");
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
