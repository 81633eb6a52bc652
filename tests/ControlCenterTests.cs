namespace ArusLimit.Tests;

public sealed class ControlCenterTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "aruslimit-ui-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private static readonly System.Collections.Concurrent.BlockingCollection<Action> work = StartUiThread();

    /// <summary>
    /// One long-lived thread runs every window, as the program's main thread does, so WinForms keeps
    /// its synchronization context there instead of the test runner's.
    /// </summary>
    private static System.Collections.Concurrent.BlockingCollection<Action> StartUiThread()
    {
        var queue = new System.Collections.Concurrent.BlockingCollection<Action>();
        // Each run starts, like the program's Main, without a synchronization context.
        var thread = new Thread(() => { foreach (var action in queue.GetConsumingEnumerable()) { SynchronizationContext.SetSynchronizationContext(null); action(); } }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return queue;
    }

    internal static T OnUiThread<T>(Func<T> run)
    {
        var done = new TaskCompletionSource<T>();
        work.Add(() => { try { done.SetResult(run()); } catch (Exception e) { done.SetException(e); } });
        return done.Task.GetAwaiter().GetResult();
    }

    [Fact]
    public void ControlCenterShowsRulesHistoryCountersAndChart()
    {
        Assert.Equal(0, OnUiThread(() => OperationsWindow.CaptureDesignEvidence(folder)));
        Assert.EndsWith("PASS", File.ReadAllText(Path.Combine(folder, "control-center-test.txt")));
    }

    [Fact]
    public void MainWindowTreeHoldsAllVirtualRows()
    {
        // Mono's DataGridView keeps no shared rows, so the harness stops at its second check.
        OnUiThread(() => MainWindow.TestVirtualTree(folder));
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
        var refused = OnUiThread(Accept);
        Assert.Equal(DialogResult.None, refused.Result);
        Assert.Contains("Invalid rule: Port", refused.Messages);
        rule.RemotePort = 443;
        Assert.Equal(DialogResult.OK, OnUiThread(Accept).Result);
    }
}
