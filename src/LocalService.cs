namespace ArusLimit;

/// <summary>One request sent to the service.</summary>
internal sealed record ServiceRequest(
    string Command,
    ServiceRules Rules = null,
    string PromptId = null,
    bool Allow = false,
    string Address = null,
    int Port = 48732,
    string User = null,
    RemoteRole Role = RemoteRole.Viewer,
    int Days = 1,
    string Search = "",
    bool Restore = false);

/// <summary>Remote endpoint settings of the service.</summary>
internal sealed record ServiceRemoteSettings(string Address = "127.0.0.1", int Port = 48732, bool Restore = false);

/// <summary>One pending connection prompt reported by the service.</summary>
internal sealed record ServicePrompt(string Id, string Application, string Remote, string Rule);

/// <summary>One user known to the service with its role.</summary>
internal sealed record ServiceUser(string Name, RemoteRole Role);

/// <summary>One reply returned by the service.</summary>
internal sealed record ServiceReply(
    bool Ok,
    string Message,
    ServiceRules Rules = null,
    string[] Applications = null,
    ServicePrompt[] Prompts = null,
    ServiceUser[] Users = null,
    string Fingerprint = null,
    string Token = null,
    TrafficRecord[] History = null,
    TrafficTotal[] Statistics = null,
    ConnectionTraffic[] Connections = null);
