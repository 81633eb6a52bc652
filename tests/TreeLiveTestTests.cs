/*
 * Checks that TreeLiveTest.Run, lacking a Windows curl.exe, returns 1 and writes one FAIL line
 * naming the missing tool.
 */
namespace ArusLimit.Tests;

public sealed class TreeLiveTestTests
{
    [Fact]
    public void WithoutWindowsCurlTheRunFailsAtOnceNamingWhy()
    {
        var report = Path.Combine(Path.GetTempPath(), "aruslimit-tree-live-" + Guid.NewGuid().ToString("N") + ".txt");
        try
        {
            Assert.Equal(1, TreeLiveTest.Run(report, false));
            Assert.Equal("FAIL Windows curl.exe not found: curl.exe", File.ReadAllLines(report).Single());
        }
        finally { File.Delete(report); }
    }
}
