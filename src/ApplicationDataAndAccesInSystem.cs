/*
 * Works out the shared and per-user application data folders, copies seed files and folder trees
 * into them, and widens file and folder permissions. The two folder properties go one level above
 * the paths WinForms supplies and always end in a backslash, so the Create methods build target
 * paths by plain concatenation. After a file is copied into place, SetFileAttributes grants full
 * control to each account that already held an inherited rule on it, but only on OS versions with
 * major number 6 or above.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;

internal class ApplicationDataAndAccesInSystem
{
    /// <summary>
    /// Does nothing when the file is missing or the OS major version is below 6.
    /// GetAccessRules(false, true, ...) returns only inherited rules, so each account named in one
    /// gets an explicit full-control allow rule. The changed security is written back in a single
    /// call after the loop.
    /// </summary>
    internal static void SetFileAttributes(string plik)
    {
        if (File.Exists(plik) == true)
        {
            Version wersja = Environment.OSVersion.Version;
            if (wersja.Major < 6) return;
            FileSecurity fSecurity = File.GetAccessControl(plik);
            AuthorizationRuleCollection acl = fSecurity.GetAccessRules(false, true, typeof(NTAccount));

            foreach (FileSystemAccessRule ace in acl)
            {
                string account = ace.IdentityReference.Value;
                fSecurity.AddAccessRule(new FileSystemAccessRule(account, FileSystemRights.FullControl, AccessControlType.Allow));
            }
            File.SetAccessControl(plik, fSecurity);
        }
    }

    /// <summary>
    /// Same steps as SetFileAttributes, applied to a folder. A missing folder or an OS major
    /// version below 6 leaves it untouched.
    /// </summary>
    internal static void SetDirectoryAttributes(string directory)
    {
        if (!Directory.Exists(directory))
            return;
        Version wersja = Environment.OSVersion.Version;
        if (wersja.Major < 6)
            return;
        DirectorySecurity fSecurity = Directory.GetAccessControl(directory);
        AuthorizationRuleCollection acl = fSecurity.GetAccessRules(false, true, typeof(NTAccount));
        foreach (FileSystemAccessRule ace in acl)
        {
            string account = ace.IdentityReference.Value;
            fSecurity.AddAccessRule(new FileSystemAccessRule(account, FileSystemRights.FullControl, AccessControlType.Allow));
        }
        Directory.SetAccessControl(directory, fSecurity);
    }

    internal static string CurrentPublicDataDirectory
    {
        get
        {
            // GetFullPath resolves the trailing "..", which drops the last segment. For example,
            // "C:\ProgramData\Co\App\1.0" becomes "C:\ProgramData\Co\App\". Callers append names
            // directly, so the backslash check below keeps the separator in place.
            string p = Path.GetFullPath(Application.CommonAppDataPath + "\\..\\");
            if (!p.EndsWith("\\"))
                p += "\\";
            return p;
        }
    }

    /// <summary>
    /// Returns the same folder path whether it was just created or already existed. The public data
    /// directory is recomputed on each use.
    /// </summary>
    internal static string CreatePublicDirectory(string DirectoryName)
    {
        string katalog = null;
        if (!Directory.Exists(CurrentPublicDataDirectory + DirectoryName))
        {
            Directory.CreateDirectory(CurrentPublicDataDirectory + DirectoryName);
            katalog = CurrentPublicDataDirectory + DirectoryName;
        }
        else
        {
            katalog = CurrentPublicDataDirectory + DirectoryName;
        }
        return katalog;
    }

    public static void CopyFolderRecursively(string sourceFolder, string destFolder)
    {
        if (!Directory.Exists(destFolder))
            Directory.CreateDirectory(destFolder);
        string[] files = Directory.GetFiles(sourceFolder);
        foreach (string file in files)
        {
            string name = Path.GetFileName(file);
            string dest = Path.Combine(destFolder, name);
            // File.Copy is called without overwrite, so it throws if a file of that name is
            // already in the destination. The copy can then stop partway through the tree.
            File.Copy(file, dest);
        }
        string[] folders = Directory.GetDirectories(sourceFolder);
        foreach (string folder in folders)
        {
            string name = Path.GetFileName(folder);
            string dest = Path.Combine(destFolder, name);
            // Each subfolder is copied depth-first into a same-named folder below destFolder.
            CopyFolderRecursively(folder, dest);
        }
    }

    /// <summary>
    /// Copies only when the target is absent and sourceFile exists; otherwise nothing changes.
    /// destinationFile is relative to the public data directory. The return value is that
    /// directory, not the file path.
    /// </summary>
    internal static string CreatePublicDataFile(string sourceFile, string destinationFile)
    {
        string PublicAppPath = CurrentPublicDataDirectory;

        if (File.Exists(PublicAppPath + destinationFile) == false)
            if (File.Exists(sourceFile))
            {
                // A destinationFile that includes subfolders gets its folder created before the
                // copy.
                if (!Directory.Exists(Path.GetDirectoryName(PublicAppPath + destinationFile)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(PublicAppPath + destinationFile));
                    SetFileAttributes(Path.GetDirectoryName(PublicAppPath + destinationFile));
                }
                File.Copy(sourceFile, PublicAppPath + destinationFile);
                // The copied file receives full control for the accounts in its inherited rules.
                SetFileAttributes(PublicAppPath + destinationFile);
            }
        return PublicAppPath;
    }

    internal static string CurrentUserDataDirectory
    {
        get
        {
            //"appDataPath" use from C:\Documents and Settings\(UserName)\Application Data\(ProductName)", "C:\Users\(UserName)\AppData\Roaming\(ProductName)\"
            string p = Path.GetFullPath(Application.LocalUserAppDataPath + "\\..\\");
            if (!p.EndsWith("\\"))
                p += "\\";
            return p;
        }
    }

    /// <summary>
    /// Works like CreatePublicDataFile but under the per-user folder. No folder is created here, so
    /// any subfolder named in destinationFile must already exist.
    /// </summary>
    internal static string CreateCurrentUserDataFile(string sourceFile, string destinationFile)
    {
        string PublicAppPath = CurrentUserDataDirectory;

        if (File.Exists(PublicAppPath + destinationFile) == false)
            if (File.Exists(sourceFile))
            {
                File.Copy(sourceFile, PublicAppPath + destinationFile);
                SetFileAttributes(PublicAppPath + destinationFile);
            }
        return PublicAppPath;
    }

    /// <summary>
    /// Rejects null or empty paths and any path whose text begins with the Program Files or System
    /// folder path. The test is a plain prefix match, so "C:\Program Files\App\x.prj" is refused.
    /// </summary>
    internal static bool CanUseThisDirectoryToSaveUserProjectFile(string userDirectory)
    {
        if (string.IsNullOrEmpty(userDirectory)) return false;
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (userDirectory.StartsWith(programFiles)) return false;
        string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        if (userDirectory.StartsWith(system)) return false;
        return true;
    }

}
