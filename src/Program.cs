/*
 * Main routes on command-line flags. The service flags hand control to the Windows service host.
 * Each test or screenshot flag runs that mode, writes its report into the application directory
 * and returns that mode's result as the exit code. With no such flag, it initialises Windows Forms
 * and opens the main window. A session-local named mutex lets only one desktop instance run at a
 * time.
 */
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;

namespace ArusLimit;

/// <summary>
/// Message pump and program entry point for ArusLimit.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Contains("--service") || args.Contains("--scm-test-service"))
        {
            // Both service flags start the same service; only --scm-test-service sets the
            // constructor argument to true.
            ServiceBase.Run(new ArusLimitService(args.Contains("--scm-test-service")));
            return 0;
        }
        if (args.Contains("--stress-test"))
        {
            return IntegrationTest.Stress(Path.Combine(AppContext.BaseDirectory, "stress-test.txt"));
        }
        if (args.Contains("--capacity-test"))
        {
            return IntegrationTest.Capacity(Path.Combine(AppContext.BaseDirectory, "capacity-test.txt"));
        }
        // The GeoIP test needs exactly two arguments, the flag first, and passes the second one on
        // as its input.
        if (args.Length == 2 && args[0] == "--geoip-test")
        {
            return IntegrationTest.GeoIp(Path.Combine(AppContext.BaseDirectory, "geoip-test.txt"), args[1]);
        }
        if (args.Contains("--scm-probe"))
        {
            return IntegrationTest.ScmProbe(Path.Combine(AppContext.BaseDirectory, "scm-test.txt"));
        }
        if (args.Contains("--self-test"))
        {
            return SelfTest.Run(Path.Combine(AppContext.BaseDirectory, "self-test.txt"));
        }
        if (args.Contains("--tree-upload-test"))
        {
            return TreeLiveTest.Run(Path.Combine(AppContext.BaseDirectory, "tree-upload-test.txt"), true);
        }
        if (args.Contains("--tree-live-test"))
        {
            return TreeLiveTest.Run(Path.Combine(AppContext.BaseDirectory, "tree-live-test.txt"), false);
        }
        if (args.Contains("--live-test"))
        {
            return LiveTest.Run(Path.Combine(AppContext.BaseDirectory, "live-test.txt"));
        }
        // Initialisation comes before the screenshot and tree modes below, because they create
        // forms.
        ApplicationConfiguration.Initialize();
        if (args.Contains("--control-center-screenshot"))
        {
            return OperationsWindow.CaptureDesignEvidence(AppContext.BaseDirectory);
        }
        if (args.Contains("--tree-virtual-test"))
        {
            return MainWindow.TestVirtualTree(AppContext.BaseDirectory);
        }
        if (args.Contains("--tree-screenshot") || args.Contains("--tree-screenshot-active"))
        {
            return MainWindow.CaptureTreeEvidence(AppContext.BaseDirectory, args.Contains("--tree-screenshot-active"));
        }
        var elevated = args.Contains("--elevated");
        // The Local\ prefix scopes the mutex to the current logon session, so instances in other
        // sessions are not blocked.
        using var mutex = new Mutex(false, """Local\ArusLimit.Desktop""");
        var locked = false;
        try
        {
            // An elevated launch waits up to 10 seconds for another holder to release the mutex.
            // Any other launch checks once and gives up at once, then shows the already-running
            // message.
            locked = mutex.WaitOne(elevated ? 10000 : 0);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex passes ownership to this thread, so it counts as acquired.
            locked = true;
        }
        if (!locked)
        {
            MessageBox.Show("ArusLimit sudah berjalan.", "ArusLimit");
            return 0;
        }
        try
        {
            // If the startup check fails, the exit code is 1, and the finally block still releases
            // the mutex.
            if (!LanriLix.DesktopVersion.AllowStartup("ArusLimit", "NL_APP", "2.6", "2.6.0", "aruslimit"))
                return 1;
            Application.Run(new MainWindow(elevated, false));
        }
        finally
        {
            // ReleaseMutex must run on the thread that acquired the mutex, here the single STA
            // main thread.
            mutex.ReleaseMutex();
        }
        return 0;
    }
}
