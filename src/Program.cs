/*
 * Entry point: a --self-test run only validates the release metadata and exits with its result,
 * while a normal run takes a per-session mutex so one setup instance runs, tries TryFastLaunch
 * unless --repair is given, and opens SetupForm only when the fast path declines.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Checked before the mutex and UI setup, so a self-test runs without a window even while
        // setup is open.
        if (HasArgument(args, "--self-test"))
        {
            return SelfTest.Run(args);
        }

        // The download parts are HTTPS, so TLS 1.2 is switched on before any request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        bool createdNew;
        // The Local\ prefix scopes the mutex to the user's session; it stays held until the form
        // closes and the using block ends.
        using (var mutex = new Mutex(true, @"Local\PlumGyeongbokgungWorldSetupV2", out createdNew))
        {
            if (!createdNew)
            {
                MessageBox.Show("경복궁 월드 설치 프로그램이 이미 실행 중입니다.", "경복궁 월드", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Exit code 2 marks a second instance.
                return 2;
            }

            string fastLaunchMessage;
            if (!HasArgument(args, "--repair") && InstallerEngine.TryFastLaunch(out fastLaunchMessage))
            {
                // A shortcut warning is shown, but the game has already started and the exit code
                // stays 0.
                if (!string.IsNullOrEmpty(fastLaunchMessage))
                {
                    MessageBox.Show(fastLaunchMessage, "경복궁 월드", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return 0;
            }

            Application.Run(new SetupForm());
        }
        return 0;
    }

    /// <summary>
    /// Whole, case-insensitive match: "--self-test-report=x" does not count as "--self-test".
    /// </summary>
    private static bool HasArgument(string[] args, string expected)
    {
        for (var i = 0; i < args.Length; i++)
        {
            if (string.Equals(args[i], expected, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}

/// <summary>
/// Validates ReleaseInfo and, when --self-test-report= names a path, writes a PASS or FAIL report;
/// the exit code, 0 or 1, carries the result either way.
/// </summary>
internal static class SelfTest
{
    public static int Run(string[] args)
    {
        string report = null;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith("--self-test-report=", StringComparison.OrdinalIgnoreCase))
            {
                // The last matching argument wins, and surrounding quotes are stripped.
                report = args[i].Substring("--self-test-report=".Length).Trim('"');
            }
        }

        try
        {
            ReleaseInfo.Validate();
            if (!string.IsNullOrEmpty(report))
            {
                var folder = Path.GetDirectoryName(Path.GetFullPath(report));
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                // UTF-8 without a byte order mark, with the totals and file count the validation
                // just accepted.
                File.WriteAllText(report,
                    "PASS\r\nVersion=2.0.0.0\r\nClientBytes=" + ReleaseInfo.ClientTotalBytes +
                    "\r\nPatchBytes=" + ReleaseInfo.PatchTotalBytes +
                    "\r\nPatchFiles=" + ReleaseInfo.PatchFiles.Length + "\r\n",
                    new System.Text.UTF8Encoding(false));
            }
            return 0;
        }
        catch (Exception ex)
        {
            if (!string.IsNullOrEmpty(report))
            {
                // The FAIL report holds ex.ToString(), so the stack trace is included.
                File.WriteAllText(report, "FAIL\r\n" + ex, new System.Text.UTF8Encoding(false));
            }
            return 1;
        }
    }
}
