/*
 * Finds a game client on disk, decides whether it is already current, can be patched or needs a
 * full download, and brings it to the release state before it is launched. Run drives the path:
 * FindClient scores candidate folders through Inspect, then either Download with Patch or Download
 * with Install runs, and finally the version marker, the recorded client location and the launcher
 * shortcut are written. Download resumes into a single archive under DownloadsRoot and checks its
 * SHA-256. Patch and Install both verify release files by length and hash before replacing
 * anything. TryFastLaunch reads the marker and location written at the end of Run, so later starts
 * skip all hashing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// One progress report; Percent is read only when Indeterminate is false, and the form clamps it to
/// 0–100.
/// </summary>
internal sealed class ProgressInfo
{
    public readonly string Status;
    public readonly string Detail;
    public readonly int Percent;
    public readonly bool Indeterminate;

    public ProgressInfo(string status, string detail, int percent, bool indeterminate)
    {
        Status = status;
        Detail = detail;
        Percent = percent;
        Indeterminate = indeterminate;
    }
}

/// <summary>
/// A candidate root paired with its state; FindClient compares states with &gt;, so the enum's
/// ordering decides which candidate wins.
/// </summary>
internal sealed class ClientInspection
{
    public readonly string Root;
    public readonly ClientState State;

    public ClientInspection(string root, ClientState state)
    {
        Root = root;
        State = state;
    }
}

/// <summary>
/// ShortcutWarning is null when PlaceLauncher succeeded; Patched is false both for a fresh install
/// and for a client that was already current.
/// </summary>
internal sealed class InstallResult
{
    public readonly string ClientRoot;
    public readonly bool Patched;
    public readonly string ShortcutWarning;

    public InstallResult(string clientRoot, bool patched, string shortcutWarning)
    {
        ClientRoot = clientRoot;
        Patched = patched;
        ShortcutWarning = shortcutWarning;
    }
}

/// <summary>
/// Finds and inspects the installed client, downloads and patches or installs it, puts the
/// launcher and desktop shortcut in place and starts the game.
/// </summary>
internal sealed class InstallerEngine
{
    private const string Title = "경복궁 월드";
    private const string ShortcutWarning = "바탕화면 아이콘을 만들지 못했습니다. 게임은 설치 폴더의 GyeongbokgungWorld.exe로 실행할 수 있습니다.";
    /// <summary>
    /// Per-user shell folder list read through Registry.GetValue; when the key or value is absent
    /// the result is null and FindClient falls back to UserProfile\Downloads.
    /// </summary>
    private const string ShellFoldersKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";
    /// <summary>
    /// Value name under ShellFoldersKey that holds the Downloads path.
    /// </summary>
    private const string DownloadsFolderId = "{374DE290-123F-4565-9164-39C4925E467B}";
    /// <summary>
    /// One HttpClient shared by every download; each request carries its own Range header instead
    /// of changing client defaults.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient();

    /// <summary>
    /// Launches a client already marked as this release without hashing anything; returns false,
    /// so the setup form opens, when anything is missing, unreadable or fails to launch.
    /// </summary>
    public static bool TryFastLaunch(out string message)
    {
        message = null;
        try
        {
            var root = File.ReadAllText(ReleaseInfo.ClientLocationFile).Trim();
            // The marker equals ClientSha256 only after Run has finished for this release, so a
            // missing marker or one from another release sends the user to the setup form.
            if (File.ReadAllText(ReleaseInfo.VersionFile(root)).Trim() != ReleaseInfo.ClientSha256 ||
                !File.Exists(ReleaseInfo.GameExe(root)))
                return false;
            // Placing the launcher on every fast start restores a deleted shortcut; its warning
            // travels back through message.
            message = PlaceLauncher();
            LaunchClient(root);
            return true;
        }
        catch (Exception)
        {
            // Any exception, including a missing location file, drops a warning that was already
            // set and falls back to setup.
            message = null;
            return false;
        }
    }

    /// <summary>
    /// Starts the game with the executable's own folder as working directory rather than the
    /// launcher's.
    /// </summary>
    public static void LaunchClient(string clientRoot)
    {
        var exe = ReleaseInfo.GameExe(clientRoot);
        Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe) });
    }

    /// <summary>
    /// Instance entry point over the static Run; the token cancels both the queued task and the
    /// work inside it.
    /// </summary>
    public Task<InstallResult> RunAsync(IProgress<ProgressInfo> progress, CancellationToken token)
    {
        // Runs off the UI thread; Progress<T> posts each report back to the form.
        return Task.Run(() => Run(progress, token), token);
    }

    /// <summary>
    /// Patchable downloads the small patch and patches in place at the found root; any state other
    /// than Patchable or Current downloads the full client into ClientRoot; Current skips both, and
    /// every branch then writes the marker and location.
    /// </summary>
    private static async Task<InstallResult> Run(IProgress<ProgressInfo> progress, CancellationToken token)
    {
        progress.Report(new ProgressInfo("설치된 경복궁 월드를 찾고 있습니다...", "바탕화면과 다운로드 폴더를 확인합니다.", 0, true));
        var client = FindClient(token);
        var root = client.Root;
        var patched = false;
        if (client.State == ClientState.Patchable)
        {
            var archive = Path.Combine(ReleaseInfo.DownloadsRoot, ReleaseInfo.PatchArchiveName);
            await Download(ReleaseInfo.PatchParts, ReleaseInfo.PatchTotalBytes, ReleaseInfo.PatchSha256, archive, progress, token);
            progress.Report(new ProgressInfo("패치를 적용하고 있습니다...", root, 0, true));
            Patch(archive, root, ReleaseInfo.PatchFiles, token);
            patched = true;
        }
        else if (client.State != ClientState.Current)
        {
            // A full install always targets ClientRoot, even when an unrecognised client was found
            // somewhere else.
            root = ReleaseInfo.ClientRoot;
            var archive = Path.Combine(ReleaseInfo.DownloadsRoot, ReleaseInfo.ClientArchiveName);
            await Download(ReleaseInfo.ClientParts, ReleaseInfo.ClientTotalBytes, ReleaseInfo.ClientSha256, archive, progress, token);
            progress.Report(new ProgressInfo("압축을 풀고 있습니다...", root, 0, true));
            // PatchFiles doubles as the list of files that must verify inside the unpacked client.
            Install(archive, root, ReleaseInfo.PatchFiles, token);
        }

        // The marker is written only after success, and it is ClientSha256 for a patched client
        // too, which is what TryFastLaunch compares.
        File.WriteAllText(ReleaseInfo.VersionFile(root), ReleaseInfo.ClientSha256);
        Directory.CreateDirectory(ReleaseInfo.InstallRoot);
        // Recording the root lets FindClient and TryFastLaunch return to a client that lives on
        // the Desktop or in Downloads.
        File.WriteAllText(ReleaseInfo.ClientLocationFile, root);
        return new InstallResult(root, patched, PlaceLauncher());
    }

    /// <summary>
    /// Candidates are the recorded root, ClientRoot and every folder directly inside Desktop and
    /// Downloads; the highest state wins, the first on a tie.
    /// </summary>
    private static ClientInspection FindClient(CancellationToken token)
    {
        var candidates = new List<string>();
        if (File.Exists(ReleaseInfo.ClientLocationFile)) candidates.Add(File.ReadAllText(ReleaseInfo.ClientLocationFile).Trim());
        candidates.Add(ReleaseInfo.ClientRoot);
        var downloads = Registry.GetValue(ShellFoldersKey, DownloadsFolderId, null) as string;
        if (string.IsNullOrEmpty(downloads)) downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        var folders = new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), downloads };
        for (var i = 0; i < folders.Length; i++)
        {
            if (Directory.Exists(folders[i])) candidates.AddRange(Directory.GetDirectories(folders[i]));
        }

        ClientInspection best = null;
        for (var i = 0; i < candidates.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            // A root listed twice is inspected once.
            if (candidates.IndexOf(candidates[i]) != i || !File.Exists(ReleaseInfo.GameExe(candidates[i]))) continue;
            var inspection = Inspect(candidates[i], token);
            // Strict > keeps the earlier candidate on a tie, so the recorded root and then
            // ClientRoot are preferred over scanned folders.
            if (best == null || inspection.State > best.State) best = inspection;
        }
        // With no candidate holding the game exe, a Missing result at ClientRoot leads Run to a
        // full install.
        return best ?? new ClientInspection(ReleaseInfo.ClientRoot, ClientState.Missing);
    }

    /// <summary>
    /// Classifies a root by hashing the base container and the shipping exe: Missing if any of the
    /// three files is absent, Unknown if either hash is outside the accepted set, Current only when
    /// the exe is the target and every PatchFiles entry matches, Patchable otherwise, including a
    /// target exe beside stale pak files.
    /// </summary>
    internal static ClientInspection Inspect(string root, CancellationToken token)
    {
        var shipping = ReleaseInfo.ShippingExe(root);
        var baseUcas = ReleaseInfo.BaseUcas(root);
        if (!File.Exists(ReleaseInfo.GameExe(root)) || !File.Exists(shipping) || !File.Exists(baseUcas))
            return new ClientInspection(root, ClientState.Missing);

        var baseHash = Sha256(baseUcas, token);
        var shippingHash = Sha256(shipping, token);
        if ((baseHash != ReleaseInfo.OldBaseUcasSha256 && baseHash != ReleaseInfo.CurrentBaseUcasSha256) ||
            (shippingHash != ReleaseInfo.OldShippingExeSha256 && shippingHash != ReleaseInfo.CurrentShippingExeSha256 &&
             shippingHash != ReleaseInfo.PreviousTargetShippingExeSha256 && shippingHash != ReleaseInfo.TargetShippingExeSha256))
            return new ClientInspection(root, ClientState.Unknown);

        if (shippingHash == ReleaseInfo.TargetShippingExeSha256)
        {
            var current = true;
            // The loop stops at the first file that fails Matches.
            for (var i = 0; i < ReleaseInfo.PatchFiles.Length && current; i++)
            {
                current = Matches(Path.Combine(root, ReleaseInfo.PatchFiles[i].RelativePath), ReleaseInfo.PatchFiles[i], token);
            }
            if (current) return new ClientInspection(root, ClientState.Current);
        }
        return new ClientInspection(root, ClientState.Patchable);
    }

    /// <summary>
    /// Appends the parts in order to one file, resuming a file already there from its length;
    /// a cancel leaves the partial file, a wrong SHA-256 deletes it.
    /// </summary>
    internal static async Task Download(DownloadPart[] parts, long total, string sha256, string path, IProgress<ProgressInfo> progress, CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // An existing file's length counts as bytes already received: 300,000,000 bytes on disk
        // skips part01 (280,000,000) and resumes part02 at offset 20,000,000.
        long received = File.Exists(path) ? new FileInfo(path).Length : 0;
        // A file longer than the whole release cannot be a prefix of it, so it is restarted from
        // zero.
        if (received > total)
        {
            File.Delete(path);
            received = 0;
        }

        long partStart = 0;
        var buffer = new byte[81920];
        for (var i = 0; i < parts.Length; i++)
        {
            var partEnd = partStart + parts[i].Length;
            // Parts already wholly covered by received are skipped without any request.
            if (received < partEnd)
            {
                var request = new HttpRequestMessage(HttpMethod.Get, parts[i].Url);
                // The Range offset is relative to the part's own URL, received minus partStart; a
                // part started from its beginning sends no Range.
                if (received > partStart) request.Headers.Range = new RangeHeaderValue(received - partStart, null);
                // ResponseHeadersRead streams the body instead of buffering a 280 MB part in
                // memory.
                using (var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    response.EnsureSuccessStatusCode();
                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = new FileStream(path, FileMode.Append, FileAccess.Write))
                    {
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                        {
                            // A cancel here drops the chunk just read before it is written, so the
                            // file length remains an exact resume point.
                            token.ThrowIfCancellationRequested();
                            output.Write(buffer, 0, read);
                            received += read;
                            // Long arithmetic with floored results: 1,000,000,000 of 1,448,114,475
                            // bytes reports "953 MB / 1381 MB" and 69 percent.
                            progress.Report(new ProgressInfo("설치 파일을 받고 있습니다...",
                                (received / 1048576) + " MB / " + (total / 1048576) + " MB", (int)(received * 100 / total), false));
                        }
                    }
                }
                // Each part must end exactly at its declared boundary, so a short or overlong
                // response is caught before the next part is appended.
                if (new FileInfo(path).Length != partEnd) throw new InvalidDataException("Downloaded part length does not match the release.");
            }
            partStart = partEnd;
        }

        progress.Report(new ProgressInfo("받은 파일을 확인하고 있습니다...", Path.GetFileName(path), 0, true));
        // Reached also when the file was already complete, which re-checks a download kept from an
        // earlier failed attempt.
        if (Sha256(path, token) != sha256)
        {
            File.Delete(path);
            throw new InvalidDataException("Downloaded archive does not match the release SHA-256.");
        }
    }

    /// <summary>
    /// Unpacks the full client beside the root and swaps it in only when every release file
    /// checks out; otherwise the old client stays.
    /// </summary>
    internal static void Install(string archive, string root, FileSpec[] files, CancellationToken token)
    {
        // Staging sits beside root, for example Client.staging next to Client, so the final
        // Directory.Move stays on one volume.
        var staging = root + ".staging";
        // Leftovers from an earlier attempt are cleared because extracting into existing files
        // would throw.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        ZipFile.ExtractToDirectory(archive, staging);
        for (var i = 0; i < files.Length; i++)
        {
            if (!Matches(Path.Combine(staging, files[i].RelativePath), files[i], token))
            {
                Directory.Delete(staging, true);
                throw new InvalidDataException("Client archive does not hold the release file " + files[i].RelativePath + ".");
            }
        }
        // The old client is removed only after every file has checked out.
        if (Directory.Exists(root)) Directory.Delete(root, true);
        Directory.Move(staging, root);
        // The archive is deleted last, so any earlier failure keeps the verified download and a
        // retry only re-hashes it.
        File.Delete(archive);
    }

    /// <summary>
    /// Stages every patched file beside its target and replaces the targets only when all check
    /// out; on a failure the staged files are deleted and the client is left as it was.
    /// </summary>
    internal static void Patch(string archive, string root, FileSpec[] files, CancellationToken token)
    {
        // One .patch path per file; entries still null mark files never reached, which the cleanup
        // skips.
        var staged = new string[files.Length];
        try
        {
            using (var zip = ZipFile.OpenRead(archive))
            {
                for (var i = 0; i < files.Length; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var entry = zip.GetEntry(files[i].RelativePath);
                    if (entry == null) throw new InvalidDataException("Patch archive lacks " + files[i].RelativePath + ".");
                    staged[i] = Path.Combine(root, files[i].RelativePath) + ".patch";
                    Directory.CreateDirectory(Path.GetDirectoryName(staged[i]));
                    // Overwrite is on so a .patch file left by an earlier attempt is replaced.
                    entry.ExtractToFile(staged[i], true);
                    if (!Matches(staged[i], files[i], token)) throw new InvalidDataException("Patched file " + files[i].RelativePath + " does not match the release.");
                }
            }
        }
        catch (Exception)
        {
            // Covers cancellation and extraction errors as well as hash mismatches before
            // rethrowing.
            for (var i = 0; i < staged.Length; i++)
            {
                if (staged[i] != null && File.Exists(staged[i])) File.Delete(staged[i]);
            }
            throw;
        }

        // Replacement starts only after every staged file has been verified; each target is
        // deleted and the staged file moved onto it.
        for (var i = 0; i < files.Length; i++)
        {
            var target = Path.Combine(root, files[i].RelativePath);
            if (File.Exists(target)) File.Delete(target);
            File.Move(staged[i], target);
        }
        File.Delete(archive);
    }

    /// <summary>
    /// Copies the launcher and its icon into InstallRoot and writes the desktop shortcut; returns
    /// the warning to show on an IO or access failure, null otherwise.
    /// </summary>
    private static string PlaceLauncher()
    {
        try
        {
            Directory.CreateDirectory(ReleaseInfo.InstallRoot);
            var exe = Application.ExecutablePath;
            // Skips the copy when the running exe already is the installed launcher.
            if (!string.Equals(Path.GetFullPath(exe), Path.GetFullPath(ReleaseInfo.InstalledLauncher), StringComparison.OrdinalIgnoreCase))
                File.Copy(exe, ReleaseInfo.InstalledLauncher, true);
            // The icon is taken from the installed copy, so the shortcut does not depend on where
            // setup was run from.
            using (var icon = Icon.ExtractAssociatedIcon(ReleaseInfo.InstalledLauncher))
            using (var stream = File.Create(ReleaseInfo.InstalledIcon))
            {
                icon.Save(stream);
            }
            var shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Title + ".url");
            File.WriteAllText(shortcut, "[InternetShortcut]\r\nURL=" + new Uri(ReleaseInfo.InstalledLauncher).AbsoluteUri +
                "\r\nIconFile=" + ReleaseInfo.InstalledIcon + "\r\nIconIndex=0\r\n");
            return null;
        }
        catch (IOException)
        {
            // Only IO and access failures become the warning; other exceptions propagate to the
            // caller.
            return ShortcutWarning;
        }
        catch (UnauthorizedAccessException)
        {
            return ShortcutWarning;
        }
    }

    /// <summary>
    /// Length is compared first so a wrong-size file is rejected without hashing; a missing file is
    /// a mismatch, not an error.
    /// </summary>
    private static bool Matches(string path, FileSpec spec, CancellationToken token)
    {
        return File.Exists(path) && new FileInfo(path).Length == spec.Length && Sha256(path, token) == spec.Sha256;
    }

    /// <summary>
    /// Uppercase hex, as ReleaseInfo holds it; checks the token between blocks of a large file.
    /// </summary>
    private static string Sha256(string path, CancellationToken token)
    {
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(path))
        {
            // A 1 MiB buffer bounds memory while hashing multi-gigabyte files.
            var buffer = new byte[1048576];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                token.ThrowIfCancellationRequested();
                sha.TransformBlock(buffer, 0, read, null, 0);
            }
            sha.TransformFinalBlock(buffer, 0, 0);
            // BitConverter yields dashed uppercase pairs; removing the dashes leaves the
            // 64-character form stored in ReleaseInfo.
            return BitConverter.ToString(sha.Hash).Replace("-", "");
        }
    }
}
