/*
 * Tests the installer engine against real files in fresh temp folders, a copy of the stub client,
 * zip archives built on the spot and an HTTP server on loopback. Fast launch is tried before and
 * after the version file holds the expected client hash. Inspection is checked on an empty folder
 * and on a folder whose files hold made-up content. The download tests check part order, resuming
 * with a Range header, and deletion when the hash is wrong. The install and patch tests check that
 * a failure leaves the old client as it was. The helpers build each FileSpec from the same text
 * written into the zip, so its size and hash match that entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class EngineTests
{
    [Fact]
    public void FastLaunchStartsOnlyMarkedClientAndPlacesShortcut()
    {
        // Places the stub client at the game exe path under a new root and writes that root into
        // the client location file, so the engine can find the client.
        var root = NewFolder();
        var gameExe = ReleaseInfo.GameExe(root);
        Directory.CreateDirectory(Path.GetDirectoryName(gameExe));
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameClient.exe"), gameExe);
        Directory.CreateDirectory(ReleaseInfo.InstallRoot);
        File.WriteAllText(ReleaseInfo.ClientLocationFile, root);
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        Directory.CreateDirectory(desktop);
        string message;

        // No version file exists yet, so fast launch is expected to refuse.
        Assert.False(InstallerEngine.TryFastLaunch(out message));

        // Writing the release's client hash into the version file is what lets the second attempt
        // succeed, with no message.
        File.WriteAllText(ReleaseInfo.VersionFile(root), ReleaseInfo.ClientSha256);
        Assert.True(InstallerEngine.TryFastLaunch(out message));
        Assert.Null(message);
        var launched = Path.Combine(Path.GetDirectoryName(gameExe), "launched.txt");
        // The stub runs as its own process, so the test polls up to 200 times at 100 ms, about 20
        // seconds, for its log file to appear.
        for (var i = 0; i < 200 && !File.Exists(launched); i++) Thread.Sleep(100);
        // The stub appends one line per start, so a single line means the client was started
        // exactly once.
        Assert.Single(File.ReadAllLines(launched));
        Assert.True(File.Exists(ReleaseInfo.InstalledLauncher));
        Assert.True(File.Exists(ReleaseInfo.InstalledIcon));
        // The desktop .url shortcut must point its icon at the installed icon file.
        Assert.Contains("IconFile=" + ReleaseInfo.InstalledIcon, File.ReadAllText(Path.Combine(desktop, "경복궁 월드.url")));
    }

    [Fact]
    public void InspectTellsMissingFromUnknown()
    {
        var root = NewFolder();
        Assert.Equal(ClientState.Missing, InstallerEngine.Inspect(root, CancellationToken.None).State);

        // These three release files exist but hold text that matches no release, so the expected
        // state is Unknown rather than Missing.
        var paths = new[] { ReleaseInfo.GameExe(root), ReleaseInfo.ShippingExe(root), ReleaseInfo.BaseUcas(root) };
        for (var i = 0; i < paths.Length; i++)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(paths[i]));
            File.WriteAllText(paths[i], "made up " + i);
        }
        Assert.Equal(ClientState.Unknown, InstallerEngine.Inspect(root, CancellationToken.None).State);
    }

    [Fact]
    public async Task DownloadJoinsPartsInOrder()
    {
        using (var server = new PartServer())
        {
            var path = Path.Combine(NewFolder(), "archive.zip");
            // 12 is the total of both parts, 5 + 7, and the expected hash is that of all 12 bytes.
            await InstallerEngine.Download(server.Parts, 12, Hash(server.Whole), path, new Progress<ProgressInfo>(), CancellationToken.None);
            Assert.Equal(server.Whole, File.ReadAllBytes(path));
            // Each entry is the part name, a space, then the Range header; "a " with nothing after
            // the space means no Range was sent.
            Assert.Equal(new[] { "a ", "b " }, server.Requests.ToArray());
        }
    }

    [Fact]
    public async Task DownloadResumesPartialFileWithRange()
    {
        using (var server = new PartServer())
        {
            var path = Path.Combine(NewFolder(), "archive.zip");
            // Seven bytes already exist: all 5 of part a and 2 of part b. So only b is expected,
            // and it is asked for from byte 2.
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes("AAAAABB"));
            await InstallerEngine.Download(server.Parts, 12, Hash(server.Whole), path, new Progress<ProgressInfo>(), CancellationToken.None);
            Assert.Equal(server.Whole, File.ReadAllBytes(path));
            Assert.Equal(new[] { "b bytes=2-" }, server.Requests.ToArray());
        }
    }

    [Fact]
    public async Task DownloadWithWrongHashDeletesFile()
    {
        using (var server = new PartServer())
        {
            var path = Path.Combine(NewFolder(), "archive.zip");
            await Assert.ThrowsAsync<InvalidDataException>(() =>
                InstallerEngine.Download(server.Parts, 12, Hash(new byte[1]), path, new Progress<ProgressInfo>(), CancellationToken.None));
            Assert.False(File.Exists(path));
        }
    }

    [Fact]
    public void InstallReplacesClientWithArchive()
    {
        var root = OldClient();
        var archive = Zip("Windows/Heritage.exe", "new game");

        InstallerEngine.Install(archive, root, new[] { Spec("Windows/Heritage.exe", "new game") }, CancellationToken.None);

        Assert.Equal("new game", File.ReadAllText(Path.Combine(root, "Windows/Heritage.exe")));
        Assert.False(File.Exists(Path.Combine(root, "old.txt")));
        Assert.False(File.Exists(archive));
    }

    [Fact]
    public void InstallLackingReleaseFileKeepsOldClient()
    {
        var root = OldClient();
        var archive = Zip("Windows/Heritage.exe", "new game");

        // The spec names a file the archive lacks, so install must throw, keep old.txt and leave
        // no staging folder beside the root.
        Assert.Throws<InvalidDataException>(() => InstallerEngine.Install(archive, root,
            new[] { Spec("Windows/Heritage.exe", "new game"), Spec("Windows/global.ucas", "pak") }, CancellationToken.None));

        Assert.True(File.Exists(Path.Combine(root, "old.txt")));
        Assert.False(Directory.Exists(root + ".staging"));
    }

    [Fact]
    public void PatchReplacesFiles()
    {
        var root = OldClient();
        var archive = Zip("old.txt", "new one", "Paks/two.pak", "new two");

        InstallerEngine.Patch(archive, root, new[] { Spec("old.txt", "new one"), Spec("Paks/two.pak", "new two") }, CancellationToken.None);

        Assert.Equal("new one", File.ReadAllText(Path.Combine(root, "old.txt")));
        Assert.Equal("new two", File.ReadAllText(Path.Combine(root, "Paks/two.pak")));
        Assert.False(File.Exists(archive));
    }

    [Fact]
    public void PatchWithBadEntryLeavesClientUntouched()
    {
        var root = OldClient();
        // The second entry's content differs from its spec, so its size and hash fail.
        var archive = Zip("old.txt", "new one", "Paks/two.pak", "corrupt");

        Assert.Throws<InvalidDataException>(() => InstallerEngine.Patch(archive, root,
            new[] { Spec("old.txt", "new one"), Spec("Paks/two.pak", "new two") }, CancellationToken.None));

        // Only old.txt remains, still holding "old", and Paks stays empty. So even the valid first
        // entry must not be applied when a later one fails.
        Assert.Equal(new[] { Path.Combine(root, "old.txt") }, Directory.GetFiles(root));
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "Paks")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "old.txt")));
    }

    private static string NewFolder()
    {
        // A random name gives each test its own folder, so tests don't share files.
        var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static string OldClient()
    {
        var root = Path.Combine(NewFolder(), "Client");
        Directory.CreateDirectory(Path.Combine(root, "Paks"));
        File.WriteAllText(Path.Combine(root, "old.txt"), "old");
        return root;
    }

    /// <summary>
    /// Takes entry names and contents in turn.
    /// </summary>
    private static string Zip(params string[] entries)
    {
        var archive = Path.Combine(NewFolder(), "archive.zip");
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        {
            // Entries come in name and content pairs, so the array must have an even length.
            for (var i = 0; i < entries.Length; i += 2)
            {
                // StreamWriter writes UTF-8 with no byte order mark by default, so the stored
                // bytes equal what Spec hashes.
                using (var writer = new StreamWriter(zip.CreateEntry(entries[i]).Open())) writer.Write(entries[i + 1]);
            }
        }
        return archive;
    }

    private static FileSpec Spec(string path, string content)
    {
        var data = Encoding.UTF8.GetBytes(content);
        return new FileSpec(path, data.Length, Hash(data));
    }

    private static string Hash(byte[] data)
    {
        // Gives uppercase hex with no dashes, 64 characters for the 32-byte digest.
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
    }

    /// <summary>
    /// Serves part "a" (5 bytes) and part "b" (7 bytes) on loopback, answering "Range: bytes=N-"
    /// with the rest of the part, and records each request's part and Range header.
    /// </summary>
    private sealed class PartServer : IDisposable
    {
        public readonly byte[] Whole = Encoding.ASCII.GetBytes("AAAAABBBBBBB");
        public readonly List<string> Requests = new List<string>();
        public readonly DownloadPart[] Parts;
        private readonly HttpListener listener = new HttpListener();

        public PartServer()
        {
            // Binding port 0 lets the system pick a free port. The port is read before the probe
            // stops and is then reused for the HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            Parts = new[] { new DownloadPart(prefix + "a", 5), new DownloadPart(prefix + "b", 7) };
            listener.Prefixes.Add(prefix);
            listener.Start();
            // A background thread doesn't keep the test process alive after the tests end.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, which ends this thread.
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                var name = context.Request.Url.AbsolutePath.TrimStart('/');
                var range = context.Request.Headers["Range"];
                // The server thread adds to Requests while the test may read it, so adding is
                // locked.
                lock (Requests) Requests.Add(name + " " + range);
                var offset = name == "a" ? 0 : 5;
                var length = name == "a" ? 5 : 7;
                // For "bytes=2-" the prefix is cut to "2-", the dash trimmed, and 2 parsed.
                var skip = range == null ? 0 : int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                // A ranged reply uses 206 Partial Content. A request without a range gets the
                // whole part with 200.
                context.Response.StatusCode = range == null ? 200 : 206;
                // For part b with skip 2 this writes from index 5 + 2 = 7, count 7 - 2 = 5, that
                // is "BBBBB".
                context.Response.OutputStream.Write(Whole, offset + skip, length - skip);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
