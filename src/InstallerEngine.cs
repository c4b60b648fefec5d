using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using Microsoft.Win32;

/// <summary>
/// Percent is ignored while Indeterminate is true.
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
/// ShortcutWarning is null or empty when creating the shortcut raised no problem.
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
