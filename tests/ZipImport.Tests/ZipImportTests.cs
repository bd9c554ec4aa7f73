/*
 * Tests the ZipImport program end to end by invoking its entry point with command-line arguments,
 * then checking the exit code and the files it writes. Each test builds its archive in a temporary
 * directory that Dispose deletes. The tests cover listing, extraction, error reporting through a
 * side file or exit code, and refusal of unsafe archives.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Xunit;

public class ZipImportTests : IDisposable {
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("zipimport").FullName;

    public void Dispose() {
        Directory.Delete(dir, true);
    }

    static int Run(params string[] args) {
        // The cast requires the entry point to return int and take the argument array as its
        // single parameter.
        return (int)Assembly.Load("ZipImport").EntryPoint.Invoke(null, new object[] { args });
    }

    string Zip(Action<ZipArchive> fill) {
        // The path is fixed, so each test builds at most one archive.
        string path = Path.Combine(dir, "in.zip");
        // Disposing the archive finishes writing it before the path is returned.
        using (ZipArchive z = ZipFile.Open(path, ZipArchiveMode.Create)) fill(z);
        return path;
    }

    string GoodZip() {
        return Zip(z => {
            using (StreamWriter w = new StreamWriter(z.CreateEntry("a.txt").Open())) w.Write("hello");
            // An explicit directory entry, which inspect lists as 0 bytes.
            z.CreateEntry("d/");
            using (StreamWriter w = new StreamWriter(z.CreateEntry("d/b.txt").Open())) w.Write("bee");
        });
    }

    [Fact]
    public void InspectListsEveryEntry() {
        string listing = Path.Combine(dir, "listing.txt");
        Assert.Equal(0, Run("inspect", GoodZip(), listing));
        Assert.Equal(new[] { "a.txt  (5 bytes)", "d/  (0 bytes)", "d/b.txt  (3 bytes)" }, File.ReadAllLines(listing));
    }

    [Fact]
    public void ExtractWritesTheFiles() {
        string dest = Path.Combine(dir, "out");
        Assert.Equal(0, Run("extract", GoodZip(), dest + Path.DirectorySeparatorChar));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(dest, "a.txt")));
        Assert.Equal("bee", File.ReadAllText(Path.Combine(dest, "d", "b.txt")));
    }

    [Fact]
    public void ErrorsGoToTheSideFileOrTheExitCode() {
        string zip = GoodZip(), output = Path.Combine(dir, "out");
        Assert.Equal(1, Run("list", zip, output));
        Assert.Equal("Invalid ZIP operation.", File.ReadAllText(output + ".error.txt"));
        // Without an output argument there is no side file, and the test expects exit code 2.
        Assert.Equal(2, Run("inspect", zip));
    }

    [Theory]
    [InlineData("/x", "unsafe path")]
    [InlineData("a\u0001", "control character")]
    [InlineData("a/../b", "cannot be safely extracted")]
    [InlineData("dir/CON.txt", "reserved Windows device name")]
    [InlineData("link", "links and reparse points")]
    [InlineData("A/ a", "conflicting names")]
    [InlineData("4097", "4,096 entries")]
    [InlineData("ratio", "compression ratio")]
    [InlineData("exists", "destination already exists")]
    public void RefusesUnsafeArchives(string kind, string message) {
        // Other kinds split on spaces, so "A/ a" yields two entries whose names differ only by
        // case.
        string zip = Zip(z => {
            // Places a Unix link file mode in the high 16 bits of the external attributes.
            if (kind == "link") z.CreateEntry("l").ExternalAttributes = 0xA1FF << 16;
            else if (kind == "4097") for (int i = 0; i <= 4096; i++) z.CreateEntry("f" + i);
            else if (kind == "ratio") using (Stream s = z.CreateEntry("big").Open()) s.Write(new byte[4 << 20], 0, 4 << 20);
            else foreach (string n in kind.Split(' ')) z.CreateEntry(n);
        });
        string dest = Path.Combine(dir, "out");
        // The destination is created first only for the "exists" case.
        if (kind == "exists") Directory.CreateDirectory(dest);
        Assert.Equal(1, Run("extract", zip, dest));
        Assert.Contains(message, File.ReadAllText(dest + ".error.txt"));
    }
}
