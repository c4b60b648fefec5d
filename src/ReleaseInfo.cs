/*
 * Fixed release description: archive names, sizes and SHA-256 values, download part URLs, install
 * paths and the files a patched or installed client must contain. InstallerEngine reads all of
 * these; Validate, called from SelfTest, checks that the constants agree with one another. Every
 * install path is derived from LocalApplicationData.
 */
using System;
using System.IO;

/// <summary>
/// Length is the exact byte count Download expects from the URL, and so marks where the next part
/// starts in the joined file.
/// </summary>
internal sealed class DownloadPart
{
    public readonly string Url;
    public readonly long Length;

    public DownloadPart(string url, long length)
    {
        Url = url;
        Length = length;
    }
}

/// <summary>
/// RelativePath uses forward slashes and serves both as the zip entry name and, through
/// Path.Combine, as a path under the client root.
/// </summary>
internal sealed class FileSpec
{
    public readonly string RelativePath;
    public readonly long Length;
    public readonly string Sha256;

    public FileSpec(string relativePath, long length, string sha256)
    {
        RelativePath = relativePath;
        Length = length;
        Sha256 = sha256;
    }
}

internal static class ReleaseInfo
{
    public const string ClientArchiveName = "Heritage_Windows_2026-08-08_GroundSurfaceHotfix_v5.zip";
    public const long ClientTotalBytes = 1448114475L;
    /// <summary>
    /// Also written as the version marker, after a patch as well as after a full install.
    /// </summary>
    public const string ClientSha256 = "0AF5D590B92B406A63585622D5B1CC607DD55C92C0AB70A099A59649643B28B5";
    public const string PatchArchiveName = "Heritage_Patch_2026-08-08_GroundSurfaceHotfix_v5.zip";
    public const long PatchTotalBytes = 79273640L;
    public const string PatchSha256 = "0A166E948548FA8F0AEE954E45EB1445FF670CE2D7CB4A1B9ACA649FCF970A00";
    public const string VersionFileName = ".release-sha256";
    /// <summary>
    /// Inspect accepts either base container hash; the four shipping exe hashes below are all
    /// accepted, and only the target one can yield Current.
    /// </summary>
    public const string OldBaseUcasSha256 = "E166F53D9DA0B9889986A96256E0CD77C8996852A59D1676EBDB92C2E28D6915";
    public const string CurrentBaseUcasSha256 = "9EDF254A89414CA23E5EBB9F5C88571E0D7076E57A93286810C406FA1B3ED706";
    public const string OldShippingExeSha256 = "5E00911C6A7D8E0C04D571F89281EE38A4251FAECED5AA2AFB78398145263488";
    public const string CurrentShippingExeSha256 = "258E5179BBFF18BA8D925A2371E75D6ED6EEB1E51D155A3B2BAC45F3F81AA4A8";
    public const string PreviousTargetShippingExeSha256 = "8B566AB3EE7DF7762460D1F911A09C9474C29060C542B860D77B2E8EFB13B526";
    public const string TargetShippingExeSha256 = "379E395A7AC5371D4C792951B862E51F0169F0D371E2A7ACA2DE447E77DCB1EB";

    /// <summary>
    /// All install paths below hang off this folder, which Validate requires to lie inside
    /// LocalApplicationData.
    /// </summary>
    public static readonly string InstallRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GyeongbokgungWorld");
    public static readonly string ClientRoot = Path.Combine(InstallRoot, "Client");
    public static readonly string DownloadsRoot = Path.Combine(InstallRoot, "Downloads");
    public static readonly string InstalledLauncher = Path.Combine(InstallRoot, "GyeongbokgungWorld.exe");
    public static readonly string InstalledIcon = Path.Combine(InstallRoot, "GyeongbokgungWorld.ico");
    public static readonly string ClientLocationFile = Path.Combine(InstallRoot, "client-location.txt");

    /// <summary>
    /// Five parts of 280,000,000 plus 48,114,475 sum to 1,448,114,475, equal to ClientTotalBytes,
    /// as Validate checks.
    /// </summary>
    public static readonly DownloadPart[] ClientParts = new[]
    {
        new DownloadPart("https://downloads.heritage.example/releases/Heritage_Windows_2026-08-08_GroundSurfaceHotfix_v5.zip.part01", 280000000L),
        new DownloadPart("https://downloads.heritage.example/releases/Heritage_Windows_2026-08-08_GroundSurfaceHotfix_v5.zip.part02", 280000000L),
        new DownloadPart("https://downloads.heritage.example/releases/Heritage_Windows_2026-08-08_GroundSurfaceHotfix_v5.zip.part03", 280000000L),
        new DownloadPart("https://downloads.heritage.example/releases/Heritage_Windows_2026-08-08_GroundSurfaceHotfix_v5.zip.part04", 280000000L),
        new DownloadPart("https://downloads.heritage.example/releases/Heritage_Windows_2026-08-08_GroundSurfaceHotfix_v5.zip.part05", 280000000L),
        new DownloadPart("https://downloads.heritage.example/releases/Heritage_Windows_2026-08-08_GroundSurfaceHotfix_v5.zip.part06", 48114475L)
    };

    /// <summary>
    /// The patch comes as one part covering the whole archive.
    /// </summary>
    public static readonly DownloadPart[] PatchParts = new[]
    {
        new DownloadPart("https://downloads.heritage.example/releases/Heritage_Patch_2026-08-08_GroundSurfaceHotfix_v5.zip", PatchTotalBytes)
    };
    /// <summary>
    /// The first entry's hash is TargetShippingExeSha256, which ties Inspect's Current check to
    /// this list.
    /// </summary>
    public static readonly FileSpec[] PatchFiles = new[]
    {
        new FileSpec("Windows/Heritage/Binaries/Win64/Heritage-Win64-Shipping.exe", 144324608L, TargetShippingExeSha256),
        new FileSpec("Windows/Heritage/Content/Paks/global.ucas", 2644064L, "4513F95924A437656DB372A324D616B630897142ABEBD7378E08A23409FD00E3"),
        new FileSpec("Windows/Heritage/Content/Paks/global.utoc", 686L, "B2FCD8FD0A60845FD2240849AEC420E85B80C9656E2C33B8097A80BAFBF75943"),
        new FileSpec("Windows/Heritage/Content/Paks/Heritage-Windows_0_P.pak", 733902L, "A4E175CF7216FE7388C1194AE6E1BCAB97B99A6018D45370B2E5968FC685F84F"),
        new FileSpec("Windows/Heritage/Content/Paks/Heritage-Windows_0_P.ucas", 20825056L, "C16E5DE945EC45929EBD68FF18692F77F462898C80227FF57B05F654E18A5C68"),
        new FileSpec("Windows/Heritage/Content/Paks/Heritage-Windows_0_P.utoc", 25222L, "79F4B9AF41771B79A0558396C867DD2B3D925A267AE45E07E3396397CC286CC5")
    };

    /// <summary>
    /// The launcher exe sits in Windows under the root, separate from the shipping exe deeper in
    /// Binaries\Win64.
    /// </summary>
    public static string GameExe(string clientRoot) { return Path.Combine(clientRoot, "Windows", "Heritage.exe"); }
    public static string ShippingExe(string clientRoot) { return Path.Combine(clientRoot, "Windows", "Heritage", "Binaries", "Win64", "Heritage-Win64-Shipping.exe"); }
    public static string BaseUcas(string clientRoot) { return Path.Combine(clientRoot, "Windows", "Heritage", "Content", "Paks", "Heritage-Windows.ucas"); }
    public static string VersionFile(string clientRoot) { return Path.Combine(clientRoot, VersionFileName); }

    /// <summary>
    /// Throws InvalidDataException on the first inconsistency, which SelfTest turns into a FAIL
    /// report and exit code 1.
    /// </summary>
    public static void Validate()
    {
        long clientBytes = 0;
        for (var i = 0; i < ClientParts.Length; i++)
        {
            ValidateDownloadPart(ClientParts[i]);
            clientBytes += ClientParts[i].Length;
        }
        if (clientBytes != ClientTotalBytes) throw new InvalidDataException("Client part sizes do not match the declared total.");

        long patchBytes = 0;
        for (var i = 0; i < PatchParts.Length; i++)
        {
            ValidateDownloadPart(PatchParts[i]);
            patchBytes += PatchParts[i].Length;
        }
        if (patchBytes != PatchTotalBytes) throw new InvalidDataException("Patch part sizes do not match the declared total.");
        ValidateSha256(ClientSha256);
        ValidateSha256(PatchSha256);

        for (var i = 0; i < PatchFiles.Length; i++)
        {
            // A rooted RelativePath would make Path.Combine return it in place of the client root,
            // so it is refused, together with any path containing "..".
            if (PatchFiles[i].Length <= 0 || Path.IsPathRooted(PatchFiles[i].RelativePath) ||
                PatchFiles[i].RelativePath.Contains(".."))
                throw new InvalidDataException("Unsafe patch file metadata.");
            ValidateSha256(PatchFiles[i].Sha256);
        }

        var localRoot = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        var installRoot = Path.GetFullPath(InstallRoot);
        // The appended separator demands a real child: a sibling such as LocalX, or
        // LocalApplicationData itself, fails the prefix test.
        if (!installRoot.StartsWith(AppendSeparator(localRoot), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Install root is outside LocalAppData.");
    }

    private static void ValidateDownloadPart(DownloadPart part)
    {
        Uri uri;
        if (part.Length <= 0 || !Uri.TryCreate(part.Url, UriKind.Absolute, out uri) ||
            uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("Invalid release download metadata.");
    }

    private static void ValidateSha256(string value)
    {
        // Only uppercase hex passes, matching what Sha256 in InstallerEngine produces; lowercase
        // digits are refused.
        if (value == null || value.Length != 64) throw new InvalidDataException("Invalid SHA-256 metadata.");
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            if ((ch < '0' || ch > '9') && (ch < 'A' || ch > 'F'))
                throw new InvalidDataException("Invalid SHA-256 metadata.");
        }
    }

    private static string AppendSeparator(string path)
    {
        // Trimming first avoids a doubled separator: "C:\" becomes "C:" and then "C:\" again.
        return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
    }
}
