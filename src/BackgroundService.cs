/*
 * Placeholder for the background service classes; their own issue fills them in.
 */
using System.ServiceProcess;

namespace ArusLimit;

internal sealed class BackgroundHost : IDisposable
{
    public BackgroundHost(string folder) => throw new NotImplementedException();
    public ServiceReply Handle(ServiceRequest request) => throw new NotImplementedException();
    public void Dispose() { }
}

internal static class ServicePipe
{
    public const string Name = "ArusLimit.Service.v1";
    public static Task<ServiceReply> Send(ServiceRequest request, string pipeName = Name) => throw new NotImplementedException();
    public static Task Serve(string pipeName, BackgroundHost host, CancellationToken token) => throw new NotImplementedException();
}

internal sealed class ArusLimitService : ServiceBase
{
    public ArusLimitService(bool validation) => throw new NotImplementedException();
}

internal sealed class ServiceRemoteDialog : Form
{
    public ServiceRemoteDialog() => throw new NotImplementedException();
}
