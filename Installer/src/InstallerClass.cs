/*
 * An installer custom action that, on commit, starts KlantkaartProxy.exe from the target folder
 * and removes the Serial2LANProxy subfolder from a fixed Program Files path. After the commit, it
 * stops running Serial2LANProxy processes and deletes the install state file next to the installer
 * assembly.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;


namespace Klantkaart
{

    [System.ComponentModel.RunInstaller(true)]
    public class InstallerClass : Installer
    {
        public InstallerClass() { }

        public override void Commit(IDictionary savedState)
        {
            // The base Commit ends by calling OnCommitted, so processes are stopped and the state
            // file is deleted before the proxy starts.
            base.Commit(savedState);
            // TARGETDIR must be passed as a custom action parameter; if it is missing, the indexer
            // yields null and ToString throws.
            Process.Start(Path.Combine(Context.Parameters["TARGETDIR"].ToString(), "KlantkaartProxy.exe"));

            string directoryPath = @"C:\Program Files (x86)\Intersolve Technologies";
            if (Directory.Exists(directoryPath))
            {
                DeleteDirectory(directoryPath);
            }

            this.Dispose();
        }

        protected override void OnCommitted(IDictionary savedState)
        {
            base.OnCommitted(savedState);

            Process[] myProcesses;
            myProcesses = Process.GetProcessesByName("Serial2LANProxy");
            foreach (Process myProcess in myProcesses)
            {
                myProcess.Kill();
            }

            string assemblypath = Context.Parameters["assemblypath"];
            // Keeps only the folder of the installer assembly, where the state file is written.
            assemblypath = Path.GetDirectoryName(assemblypath);
            File.Delete(Path.Combine(assemblypath, "Installer.InstallState"));


            this.Dispose();
        }

        public static void DeleteDirectory(string target_dir)
        {
            string[] folders = Directory.GetDirectories(target_dir);

            foreach (string folder in folders)
            {
                string currentName = new DirectoryInfo(folder).Name;
                // The name comparison is case-sensitive, and subfolders with any other name are
                // kept.
                if (currentName == "Serial2LANProxy")
                {
                    string[] files = Directory.GetFiles(folder);
                    foreach (string file in files)
                    {
                        // Resetting attributes such as read-only lets File.Delete succeed.
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }
                    Directory.Delete(folder, true);
                }
            }

            // Loose files never block this; they are deleted recursively once no subfolders
            // remain.
            if (Directory.GetDirectories(target_dir).Length == 0)
            {
                Directory.Delete(target_dir, true);
            }

        }

    }
    

}
