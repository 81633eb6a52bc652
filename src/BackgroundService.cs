/*
 * The background service. BackgroundHost keeps the service's rules, remote users, remote listener
 * settings and TLS certificate in one folder, owns a capture engine with its journal and quota
 * ledger there, and answers ServiceRequests: status, rules, replace, start, stop, resolve, history,
 * statistics, connections and the remote-* commands that manage tokens and the TLS listener. Its
 * RemoteServer answers RemoteRequests with the same handlers, as RemoteUsers.Permitted allows.
 * ServicePipe carries one request and one reply per connection over a named pipe, framed as
 * RemoteWire frames its messages. ArusLimitService runs a host and its pipe under the service host.
 * ServiceRemoteDialog is the Control Center's window onto the service's remote access.
 */
using System.IO.Pipes;
using System.Net;
using System.ServiceProcess;
using static ArusLimit.OperationsWindow;

namespace ArusLimit;

internal sealed class BackgroundHost : IDisposable
{
    private readonly object gate = new();
    private readonly string rulesFile, settingsFile, certificateFile;
    private readonly RemoteUsers users;
    private readonly TrafficJournal journal;
    private readonly QuotaLedger quotas;
    private ServiceRules rules;
    private LimiterEngine? engine;
    private RemoteServer? server;
    private string? captureError;

    public ServiceRemoteSettings RemoteSettings { get; private set; }

    public BackgroundHost(string folder)
    {
        Directory.CreateDirectory(folder);
        rulesFile = Path.Combine(folder, "service-rules.json");
        settingsFile = Path.Combine(folder, "remote-settings.json");
        certificateFile = Path.Combine(folder, "remote-certificate.pfx");
        users = new RemoteUsers(Path.Combine(folder, "remote-users.json"));
        journal = new TrafficJournal(Path.Combine(folder, "history"));
        quotas = new QuotaLedger(Path.Combine(folder, "quota-usage.json"));
        rules = AppData.Read(rulesFile, new ServiceRules([], []));
        Validate(rules);
        RemoteSettings = AppData.Read(settingsFile, new ServiceRemoteSettings());
    }

    /// <summary>The checks the desktop makes: valid basic rates, one rule per path, valid advanced rules.</summary>
    private static void Validate(ServiceRules candidate)
    {
        if (candidate.Basic is null || candidate.Advanced is null) throw new ArgumentException("Missing rules.");
        foreach (var rule in candidate.Basic) rule.Validate();
        if (candidate.Basic.Select(x => x.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != candidate.Basic.Length)
            throw new ArgumentException("Duplicate application path.");
        AdvancedStore.Validate([.. candidate.Advanced]);
    }

    /// <summary>Every failure becomes a reply with Ok false and the exception's message.</summary>
    public ServiceReply Handle(ServiceRequest request)
    {
        lock (gate)
        {
            try { return Dispatch(request); }
            catch (Exception error) { return new ServiceReply(false, error.Message); }
        }
    }

    private ServiceReply Dispatch(ServiceRequest request)
    {
        var days = Math.Clamp(request.Days, 1, 365);
        // A capture that stopped on its own is retired, as the desktop does, so that status and
        // start see it.
        if (engine?.Fault is { } fault) { engine.Dispose(); engine = null; captureError = fault; }
        switch (request.Command)
        {
            case "status":
                var message = engine is null ? "Capture stopped" + (captureError is null ? "" : ": " + captureError) :
                    $"Capture active | {engine.CapturedPackets} packets | {engine.BlockedPackets} blocked | {engine.QueueCount} queued";
                var applications = engine?.Counters.Select(x => (x.Key, Value: x.Value.Read()))
                    .Select(x => $"{x.Key} | DL {OperationsWindow.Bytes(x.Value.Download)} | UL {OperationsWindow.Bytes(x.Value.Upload)} | Drop {x.Value.Dropped}").ToArray() ?? [];
                var prompts = engine?.Firewall.Pending().Select(x => new ServicePrompt(x.Id, x.Application, $"{(x.Connection.Protocol == 6 ? "TCP" : "UDP")} {x.Connection.Remote}", x.Rule)).ToArray() ?? [];
                return new ServiceReply(true, message, Applications: applications, Prompts: prompts);
            case "rules":
                return new ServiceReply(true, "Service rules loaded.", rules);
            case "replace":
                var next = request.Rules ?? throw new ArgumentException("Missing rules.");
                Validate(next);
                AppData.Write(rulesFile, next);
                rules = next;
                engine?.UpdateRules(rules.Basic, rules.Advanced);
                return new ServiceReply(true, "Service rules saved.", rules);
            case "start":
                if (engine is null)
                {
                    var started = new LimiterEngine(rules.Basic, rules.Advanced, journal, quotas);
                    try { started.Start(); engine = started; captureError = null; }
                    catch (Exception error) { started.Dispose(); captureError = error.Message; throw; }
                }
                return new ServiceReply(true, "Capture active");
            case "stop":
                engine?.Dispose();
                engine = null;
                return new ServiceReply(true, "Capture stopped");
            case "resolve":
                if (engine is null || request.PromptId is null) return new ServiceReply(false, "No pending prompt.");
                engine.Firewall.Resolve(request.PromptId, request.Allow);
                return new ServiceReply(true, request.Allow ? "Allowed for this session." : "Blocked for this session.");
            case "history":
                var history = journal.Query(DateTime.Now.AddDays(-days), DateTime.Now, request.Search ?? "", "All", 500);
                return new ServiceReply(true, $"{history.Count:N0} rows", History: history.Rows);
            case "statistics":
                return new ServiceReply(true, "Daily totals", Statistics: journal.Statistics(DateTime.Today.AddDays(1 - days), DateTime.Today.AddDays(1)).Take(1000).ToArray());
            case "connections":
                return new ServiceReply(true, "Observed connections (latest 500)", Connections: engine?.ConnectionTraffic(500) ?? []);
            case "remote-users":
                return new ServiceReply(true, $"{users.List().Length} users", Users: Users());
            case "remote-create":
                var token = users.Create(request.User?.Trim() ?? "", request.Role);
                return new ServiceReply(true, "Token created; it is shown only once.", Users: Users(), Token: token);
            case "remote-remove":
                users.Remove(request.User ?? "");
                return new ServiceReply(true, "Access revoked.", Users: Users());
            case "remote-start":
                server?.Dispose();
                server = null;
                server = new RemoteServer(IPAddress.Parse(request.Address ?? RemoteSettings.Address), request.Port, users, HandleRemote, certificateFile);
                RemoteSettings = new ServiceRemoteSettings(request.Address ?? RemoteSettings.Address, request.Port, request.Restore);
                AppData.Write(settingsFile, RemoteSettings);
                return new ServiceReply(true, $"Listening {RemoteSettings.Address}:{server.Port}", Fingerprint: server.Fingerprint);
            case "remote-stop":
                server?.Dispose();
                server = null;
                RemoteSettings = RemoteSettings with { Restore = false };
                AppData.Write(settingsFile, RemoteSettings);
                return new ServiceReply(true, "Listener inactive.");
            default:
                return new ServiceReply(false, "Unknown command.");
        }
    }

    private ServiceUser[] Users() => [.. users.List().Select(x => new ServiceUser(x.Name, x.Role))];

    /// <summary>The remote commands that reach the service, answered by the same handlers as the pipe.</summary>
    private Task<RemoteResponse> HandleRemote(RemoteRequest request) => Task.Run(() =>
        request.Command is "status" or "service-rules" or "service-replace" or "history" or "statistics" or "connections" or "start" or "stop" or "resolve"
            ? ServicePipe.Remote(Handle(ServicePipe.Local(request)))
            : new RemoteResponse(false, "Unknown command."));

    public void Dispose()
    {
        lock (gate)
        {
            server?.Dispose();
            server = null;
            engine?.Dispose();
            engine = null;
            journal.Flush();
            quotas.Save();
        }
    }
}

internal static class ServicePipe
{
    public const string Name = "ArusLimit.Service.v1";

    /// <summary>
    /// The pipe's form of a remote request: the service-prefixed commands are the pipe's rules and
    /// replace, and no token travels.
    /// </summary>
    public static ServiceRequest Local(RemoteRequest request) =>
        new(request.Command switch { "service-rules" => "rules", "service-replace" => "replace", var x => x }, request.ServiceRules, request.PromptId, request.Allow, Days: request.Days, Search: request.Search);

    /// <summary>A pipe reply as a remote response; the advanced rules also travel as Rules.</summary>
    public static RemoteResponse Remote(ServiceReply reply) =>
        new(reply.Ok, reply.Message, reply.Rules?.Advanced.ToList(), reply.Rules, reply.Applications, reply.Prompts, reply.History, reply.Statistics, reply.Connections);

    public static async Task<ServiceReply> Send(ServiceRequest request, string pipeName = Name)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await Task.Run(() => pipe.Connect(5000), timeout.Token);
        await RemoteWire.Write(pipe, request, timeout.Token);
        return await RemoteWire.Read<ServiceReply>(pipe, timeout.Token);
    }

    /// <summary>
    /// Answers one request per connection until cancelled, then returns. The next instance is made
    /// before the current one waits: on Unix an instance lets go of the shared listening socket once
    /// it accepts, and a connection queued there while no other instance held it would be reset. A
    /// client that reaches the next instance early is accepted when that instance waits. Windows
    /// would restrict the pipe to administrators with a PipeSecurity, which Mono does not support.
    /// </summary>
    public static async Task Serve(string pipeName, BackgroundHost host, CancellationToken token)
    {
        NamedPipeServerStream Create() => new(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var next = Create();
        while (true)
        {
            var pipe = next;
            next = Create();
            try
            {
                // Both go on cancel: on Unix the wait ends only once no instance holds the listener.
                using (token.Register(() => { pipe.Dispose(); next.Dispose(); })) await Task.Run(pipe.WaitForConnection);
                _ = Answer(pipe, host, token);
            }
            catch (Exception) when (token.IsCancellationRequested) { pipe.Dispose(); next.Dispose(); return; }
            catch (IOException) { pipe.Dispose(); }
        }
    }

    private static async Task Answer(NamedPipeServerStream pipe, BackgroundHost host, CancellationToken token)
    {
        using (pipe)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                var request = await RemoteWire.Read<ServiceRequest>(pipe, timeout.Token);
                var reply = await Task.Run(() => host.Handle(request));
                await RemoteWire.Write(pipe, reply, timeout.Token);
            }
            catch (Exception error) when (error is IOException or InvalidDataException or System.Text.Json.JsonException or OperationCanceledException or ObjectDisposedException) { }
        }
    }
}

internal sealed class ArusLimitService : ServiceBase
{
    private readonly bool validation;
    private BackgroundHost? host;
    private CancellationTokenSource? stop;
    private Task? pipe;

    /// <summary>The validation variant is the one IntegrationTest.ScmProbe drives.</summary>
    public ArusLimitService(bool validation)
    {
        this.validation = validation;
        ServiceName = validation ? "ArusLimitValidationService" : "ArusLimitService";
        CanStop = true;
    }

    protected override void OnStart(string[] args)
    {
        host = new BackgroundHost(Path.Combine(AppData.Root, validation ? "validation-service" : "service"));
        stop = new CancellationTokenSource();
        pipe = ServicePipe.Serve(validation ? "ArusLimit.Validation.v1" : ServicePipe.Name, host, stop.Token);
        // A capture that cannot start leaves the service running; status reports why.
        host.Handle(new ServiceRequest("start"));
        if (host.RemoteSettings is { Restore: true } remote)
            host.Handle(new ServiceRequest("remote-start", Address: remote.Address, Port: remote.Port, Restore: true));
    }

    protected override void OnStop()
    {
        stop?.Cancel();
        try { pipe?.Wait(5000); } catch (AggregateException) { }
        host?.Dispose();
        host = null;
    }
}

internal sealed class ServiceRemoteDialog : Form
{
    private readonly DataGridView usersGrid = Grid("User", "Role");
    private readonly Label status = new() { Dock = DockStyle.Bottom, Height = 30, ForeColor = UiMuted, TextAlign = ContentAlignment.MiddleLeft };
    private bool busy;

    public ServiceRemoteDialog()
    {
        Text = "ArusLimit — Service Remote"; StartPosition = FormStartPosition.CenterParent; Size = new Size(760, 480);
        BackColor = UiBackground; ForeColor = UiText; Font = new Font("Segoe UI", 10F);
        var name = new TextBox { Width = 130, PlaceholderText = "Nama user" };
        var role = new ComboBox { Width = 100, DropDownStyle = ComboBoxStyle.DropDownList };
        role.Items.AddRange(Enum.GetNames<RemoteRole>()); role.SelectedIndex = 0;
        var address = new TextBox { Width = 130, Text = "127.0.0.1" };
        var port = new NumericUpDown { Minimum = 1024, Maximum = 65535, Value = 48732, Width = 80 };
        var restore = new CheckBox { Text = "Aktif setelah restart", AutoSize = true, Checked = true };
        var userBar = Bar(); userBar.Controls.AddRange([name, role]);
        Button(userBar, "Buat token", () => _ = Run(async () =>
        {
            var reply = await Send(new ServiceRequest("remote-create", User: name.Text.Trim(), Role: Enum.Parse<RemoteRole>(role.Text)));
            if (reply.Token is { } token) { using var dialog = new SecretDialog("Token (salin sekarang; hanya hash disimpan)", token); dialog.ShowDialog(this); }
        }));
        Button(userBar, "Cabut akses", () => { if (usersGrid.CurrentRow?.Cells[0].Value is string user) _ = Run(() => Send(new ServiceRequest("remote-remove", User: user))); });
        var listenerBar = Bar(); listenerBar.Controls.AddRange([address, port, restore]);
        Button(listenerBar, "Start TLS", () => _ = Run(async () =>
        {
            var reply = await Send(new ServiceRequest("remote-start", Address: address.Text.Trim(), Port: (int)port.Value, Restore: restore.Checked));
            if (reply.Fingerprint is { } fingerprint) { using var dialog = new SecretDialog("SHA-256 fingerprint (bagikan melalui kanal tepercaya)", fingerprint); dialog.ShowDialog(this); }
        }));
        Button(listenerBar, "Stop TLS", () => _ = Run(() => Send(new ServiceRequest("remote-stop"))));
        Controls.Add(usersGrid); Controls.Add(listenerBar); Controls.Add(userBar); Controls.Add(status);
        Shown += (_, _) => _ = Run(() => Send(new ServiceRequest("remote-users")));
    }

    /// <summary>One request at a time; a failure is shown in the status line.</summary>
    private async Task Run(Func<Task> action)
    {
        if (busy) return;
        busy = true;
        try { await action(); }
        catch (Exception error) { if (!IsDisposed) status.Text = error.Message; }
        finally { busy = false; }
    }

    /// <summary>Shows the reply's message and, when it carries them, the service's users.</summary>
    private async Task<ServiceReply> Send(ServiceRequest request)
    {
        var reply = await ServicePipe.Send(request);
        if (IsDisposed) return reply;
        status.Text = reply.Message;
        if (reply.Users is { } list)
        {
            usersGrid.Rows.Clear();
            foreach (var user in list) usersGrid.Rows.Add(user.Name, user.Role);
        }
        return reply;
    }
}
