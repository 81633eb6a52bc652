/*
 * Carries one reply to the client; Ok and Message always travel, while each optional result
 * collection defaults to null.
 */
namespace ArusLimit;

using System.Collections.Generic;

internal sealed record RemoteResponse(
    bool Ok,
    string Message,
    List<NetworkRule>? Rules = null,
    ServiceRules? ServiceRules = null,
    string[]? Applications = null,
    ServicePrompt[]? Prompts = null,
    TrafficRecord[]? History = null,
    TrafficTotal[]? Statistics = null,
    ConnectionTraffic[]? Connections = null);
