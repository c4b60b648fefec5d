/*
 * Runs the self-test with a report path inside folders that don't exist yet. It expects exit code
 * 0 and a report of PASS followed by the version, client bytes, patch bytes and patch file count.
 */
using System.IO;
using Xunit;

public class SelfTestTests
{
    [Fact]
    public void WritesPassReportIntoNewFolder()
    {
        var report = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "out", "r.txt");

        Assert.Equal(0, SelfTest.Run(new[] { "--self-test", "--self-test-report=" + report }));

        var lines = File.ReadAllLines(report);
        Assert.Equal("PASS", lines[0]);
        Assert.Equal(new[] { "Version=2.0.0.0", "ClientBytes=" + ReleaseInfo.ClientTotalBytes, "PatchBytes=" + ReleaseInfo.PatchTotalBytes, "PatchFiles=" + ReleaseInfo.PatchFiles.Length },
            new[] { lines[1], lines[2], lines[3], lines[4] });
    }
}
