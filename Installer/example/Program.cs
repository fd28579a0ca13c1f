using System;
using System.Collections;
using System.Configuration.Install;
using Klantkaart;

namespace InstallerExample
{
    /// <summary>
    /// Does the part of the installer's host (Windows Installer, which does not run here) for the custom
    /// action: Install and Commit of InstallerClass with TARGETDIR, the program folder, from the argument.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            InstallerClass installer = new InstallerClass();
            installer.Context = new InstallContext();
            // Set directly: Mono's InstallContext parsing keeps the slash and lower-cases "/KEY=value"
            installer.Context.Parameters["TARGETDIR"] = args[0];
            installer.Context.Parameters["assemblypath"] = typeof(InstallerClass).Assembly.Location;
            IDictionary savedState = new Hashtable();
            installer.Install(savedState);
            installer.Commit(savedState);
        }
    }
}
