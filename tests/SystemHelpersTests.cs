/*
 * Tests for the logging class KlasaLog and the file helpers of ApplicationDataAndAccesInSystem.
 * They work on the real log file and on fresh folders under the temp path.
 */
using System;
using System.IO;
using Xunit;

public class SystemHelpersTests
{
    [Fact]
    public void LogWritesRecordsAndCleanupEmptiesOnlyOverTheLimit()
    {
        KlasaLog.ZapiszINFO("info-record");
        KlasaLog.ZapiszERROR("error-record");
        KlasaLog.ZapiszBinaryData("binary-prefix", "binary\u0011data");
        string log = File.ReadAllText(KlasaLog.PathToErrorLog);
        Assert.Contains("INFO: info-record", log);
        Assert.Contains("ERROR: error-record", log);
        Assert.Contains("binary-prefix", log);
        Assert.Contains("binary\u0011data", log);

        // A limit of 1 keeps the records written above. A limit of 0 then empties the file to zero
        // length but leaves it in place.
        KlasaLog.CleanupLog(1);
        Assert.Contains("INFO: info-record", File.ReadAllText(KlasaLog.PathToErrorLog));
        KlasaLog.CleanupLog(0);
        Assert.Equal(0, new FileInfo(KlasaLog.PathToErrorLog).Length);
    }

    [Fact]
    public void CopyFolderRecursivelyCopiesNestedFoldersAndRefusesExistingFiles()
    {
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        string source = Path.Combine(root, "src");
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        File.WriteAllText(Path.Combine(source, "a.txt"), "a");
        File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "b");
        string dest = Path.Combine(root, "dest");

        // The destination does not exist yet. The copy creates it along with the nested "sub"
        // folder.
        ApplicationDataAndAccesInSystem.CopyFolderRecursively(source, dest);
        Assert.Equal("a", File.ReadAllText(Path.Combine(dest, "a.txt")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(dest, "sub", "b.txt")));

        // A second copy onto existing files is expected to throw IOException rather than overwrite
        // them.
        Assert.Throws<IOException>(() => ApplicationDataAndAccesInSystem.CopyFolderRecursively(source, dest));
        Directory.Delete(root, true);
    }

    [Fact]
    public void CreatePublicDirectoryCreatesTheFolderAndReturnsItsPath()
    {
        string name = "test-" + Guid.NewGuid().ToString("N");
        string katalog = ApplicationDataAndAccesInSystem.CreatePublicDirectory(name);
        Assert.True(Directory.Exists(katalog));
        Assert.EndsWith(name, katalog);
        // Calling it again for a folder that already exists returns the same path without
        // throwing.
        Assert.Equal(katalog, ApplicationDataAndAccesInSystem.CreatePublicDirectory(name));
        Directory.Delete(katalog);
    }
}
