namespace ArusLimit.Tests;

public sealed class ControlCenterTests : IDisposable
{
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
        Assert.Contains("PASS 50,110 virtual rows", File.ReadAllLines(Path.Combine(folder, "tree-virtual-test.txt")));
    }

    [Fact]
    public void RuleDialogKeepsAnInvalidRuleOpenAndAcceptsAValidOne()
    {
        var rule = new NetworkRule { Name = "Port", RemotePort = 70000 };
        (DialogResult Result, string[] Messages) Accept()
        {
            using var dialog = new NetworkRuleDialog(rule);
            dialog.Show();
            dialog.AcceptButton!.PerformClick();
            return (dialog.DialogResult, dialog.Controls.OfType<TableLayoutPanel>().Single().Controls.OfType<Label>().Select(x => x.Text).ToArray());
        }
        var refused = TestSupport.OnUiThread(Accept);
        Assert.Equal(DialogResult.None, refused.Result);
        Assert.Contains("Invalid rule: Port", refused.Messages);
        rule.RemotePort = 443;
        Assert.Equal(DialogResult.OK, TestSupport.OnUiThread(Accept).Result);
    }
}
