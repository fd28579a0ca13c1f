/*
 * Checks the installer's clean-up: the static DeleteDirectory removing an old proxy folder, and
 * OnCommitted deleting the install-state file that sits beside the assembly path. Each test works
 * in a new random folder under the temp path.
 */
using System.Collections;
using System.Configuration.Install;
using System.IO;
using Klantkaart;
using Xunit;

public class InstallerTests
{
    /// <summary>
    /// Subclassed only to reach the protected OnCommitted.
    /// </summary>
    class CommittedInstaller : InstallerClass
    {
        // Mono's Installer.Commit does not call OnCommitted: call it as Windows would
        public void CallOnCommitted() { OnCommitted(new Hashtable()); }
    }

    static string NewFolder(params string[] subfolders)
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        foreach (string sub in subfolders) Directory.CreateDirectory(Path.Combine(dir, sub));
        return dir;
    }

    [Fact]
    public void DeleteDirectoryRemovesTheOldProxyAndAnEmptyParent()
    {
        string parent = NewFolder("Serial2LANProxy");
        string file = Path.Combine(parent, "Serial2LANProxy", "old.exe");
        File.WriteAllText(file, "x");
        File.SetAttributes(file, FileAttributes.ReadOnly);
        File.WriteAllText(Path.Combine(parent, "loose.txt"), "x");
        // The read-only file inside Serial2LANProxy does not stop the removal, and the parent is
        // removed too even though it still holds loose.txt.
        InstallerClass.DeleteDirectory(parent);
        Assert.False(Directory.Exists(parent));

        parent = NewFolder("Serial2LANProxy", "Other");
        // When the parent has another subfolder, only Serial2LANProxy goes and the parent and
        // Other stay.
        InstallerClass.DeleteDirectory(parent);
        Assert.False(Directory.Exists(Path.Combine(parent, "Serial2LANProxy")));
        Assert.True(Directory.Exists(Path.Combine(parent, "Other")));
        Directory.Delete(parent, true);
    }

    [Fact]
    public void OnCommittedRemovesTheStateFileBesideTheAssembly()
    {
        // Path.Combine with an empty name returns the folder itself, so this creates one empty
        // folder.
        string dir = NewFolder("");
        File.WriteAllText(Path.Combine(dir, "Installer.InstallState"), "state");
        var installer = new CommittedInstaller { Context = new InstallContext() };
        installer.Context.Parameters["assemblypath"] = Path.Combine(dir, "Installer.dll");
        installer.CallOnCommitted();
        Assert.False(File.Exists(Path.Combine(dir, "Installer.InstallState")));
        Directory.Delete(dir, true);
    }
}
