namespace ArusLimit.Tests;

public sealed class ControlCenterTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "aruslimit-ui-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void ControlCenterShowsRulesHistoryCountersAndChart()
    {
        Assert.Equal(0, OperationsWindow.CaptureDesignEvidence(folder));
        Assert.EndsWith("PASS", File.ReadAllText(Path.Combine(folder, "control-center-test.txt")));
    }

    [Fact]
    public void MainWindowTreeHoldsAllVirtualRows()
    {
        // Mono's DataGridView keeps no shared rows, so the harness stops at its second check.
        MainWindow.TestVirtualTree(folder);
        Assert.Contains("PASS 50,110 virtual rows", File.ReadAllLines(Path.Combine(folder, "tree-virtual-test.txt")));
    }

    [Fact]
    public void RuleDialogKeepsAnInvalidRuleOpenAndAcceptsAValidOne()
    {
        var rule = new NetworkRule { Name = "Port", RemotePort = 70000 };
        using (var dialog = new NetworkRuleDialog(rule))
        {
            dialog.Show();
            dialog.AcceptButton!.PerformClick();
            Assert.Equal(DialogResult.None, dialog.DialogResult);
            Assert.Contains(dialog.Controls.OfType<TableLayoutPanel>().Single().Controls.OfType<Label>(), x => x.Text == "Invalid rule: Port");
        }
        rule.RemotePort = 443;
        using (var dialog = new NetworkRuleDialog(rule))
        {
            dialog.Show();
            dialog.AcceptButton!.PerformClick();
            Assert.Equal(DialogResult.OK, dialog.DialogResult);
        }
    }
}
