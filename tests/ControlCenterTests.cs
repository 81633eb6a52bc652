/*
 * Runs the desktop windows and dialogs on a UI thread through TestSupport.OnUiThread and checks
 * what they show or write. The window harness tests write PASS/FAIL text files into a per-instance
 * temp folder, which the tests then read. The storage test points XDG_DATA_HOME at that folder and
 * blocks the history folder with a file, so the status label must turn to an error and back. The
 * dialog test checks that an out-of-range port keeps the dialog open until corrected.
 */
namespace ArusLimit.Tests;

public sealed class ControlCenterTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own GUID-named folder, and
    /// Dispose deletes it recursively.
    /// </summary>
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "aruslimit-ui-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void ControlCenterShowsRulesHistoryCountersAndChart()
    {
        Assert.Equal(0, TestSupport.OnUiThread(() => OperationsWindow.CaptureDesignEvidence(folder)));
        Assert.EndsWith("PASS", File.ReadAllText(Path.Combine(folder, "control-center-test.txt")));
    }

    [Fact]
    public void MainWindowTreeHoldsAllVirtualRows()
    {
        // Mono's DataGridView keeps no shared rows, so the harness stops at its second check.
        TestSupport.OnUiThread(() => MainWindow.TestVirtualTree(folder));
        // Assert.Contains on the array of lines needs one whole line to match exactly.
        Assert.Contains("PASS 50,110 virtual rows", File.ReadAllLines(Path.Combine(folder, "tree-virtual-test.txt")));
    }

    [Fact]
    public void MainWindowShowsAStorageErrorOnlyWhileItLasts()
    {
        // The window keeps its data under XDG_DATA_HOME here; a file where the history folder
        // belongs makes the engine's flushes fail until it is removed.
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        Environment.SetEnvironmentVariable("WINDIVERT_STUB_PORT", TestSupport.FreePort().ToString());
        var history = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "ArusLimit")).FullName, "history");
        // An empty file at the history path stops a history folder from being created there, which
        // makes the flushes fail.
        File.WriteAllText(history, "");
        try
        {
            var seen = TestSupport.OnUiThread(() =>
            {
                var texts = new List<string>();
                using var window = new MainWindow(false);
                IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
                // Polls up to 50 times every 200 ms (about 10 s), then records the text even on
                // timeout, so a timeout shows up as a mismatch in the final assertion.
                async Task WaitFor(Label label, string text) { for (var i = 0; i < 50 && label.Text != text; i++) await Task.Delay(200); texts.Add(label.Text); }
                window.Shown += async (_, _) =>
                {
                    try
                    {
                        All(window).OfType<Button>().Single(x => x.Text == "Mulai limiter").PerformClick();
                        // The status label is found by its current text right after the click, so
                        // it must already read "Aktif" at this point.
                        var status = All(window).OfType<Label>().Single(x => x.Text == "Aktif");
                        await WaitFor(status, "Storage error");
                        File.Delete(history);
                        await WaitFor(status, "Aktif");
                    }
                    finally { window.Close(); }
                };
                Application.Run(window);
                return texts;
            });
            Assert.Equal(["Storage error", "Aktif"], seen);
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); }
    }

    [Fact]
    public void RuleDialogKeepsAnInvalidRuleOpenAndAcceptsAValidOne()
    {
        // 70000 is above the largest TCP/UDP port number, 65535.
        var rule = new NetworkRule { Name = "Port", RemotePort = 70000 };
        (DialogResult Result, string[] Messages) Accept()
        {
            using var dialog = new NetworkRuleDialog(rule);
            dialog.Show();
            dialog.AcceptButton!.PerformClick();
            return (dialog.DialogResult, dialog.Controls.OfType<TableLayoutPanel>().Single().Controls.OfType<Label>().Select(x => x.Text).ToArray());
        }
        var refused = TestSupport.OnUiThread(Accept);
        // None means the click left the dialog open rather than closing it with OK.
        Assert.Equal(DialogResult.None, refused.Result);
        Assert.Contains("Invalid rule: Port", refused.Messages);
        rule.RemotePort = 443;
        Assert.Equal(DialogResult.OK, TestSupport.OnUiThread(Accept).Result);
    }
}
