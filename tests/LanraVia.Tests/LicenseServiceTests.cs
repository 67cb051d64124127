/*
 * Checks how LicenseServiceClient maps failures, using real HTTP on loopback. A service started by
 * LicenseServiceStub that refuses the key yields ServiceRejected, carrying the service's code as
 * detail. A port where nothing listens yields ServiceUnreachable.
 */
using System.Net;
using System.Net.Sockets;
using LanraVia.Stubs;

namespace LanraVia.Tests;

/// <summary>LicenseServiceClient against the stand-in of the licensing service, on a free loopback port.</summary>
public class LicenseServiceTests
{
    /// <summary>
    /// Binding to port 0 lets the system pick a free port, which is read back and released. Another
    /// process could take it before the test uses it.
    /// </summary>
    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Each client gets its own HttpClient, aimed at the root of the given port.
    /// </summary>
    static LicenseServiceClient Client(int port) => new(new Uri($"http://127.0.0.1:{port}/"), new HttpClient());

    [Fact]
    public async Task ActivationAndDeactivationAreRefusedWithTheServiceCode()
    {
        var port = FreePort();
        using var service = LicenseServiceStub.Start("127.0.0.1", port);
        var refused = await Assert.ThrowsAsync<CoreException>(() => Client(port).ActivateAsync("ST1-abc", "DEVICE1", "pc"));
        // Detail is cast to object so the expected tuple has the same types as the actual one.
        Assert.Equal((ErrorCode.ServiceRejected, (object)"unknown"), (refused.Code, refused.Detail));
        refused = await Assert.ThrowsAsync<CoreException>(() => Client(port).DeactivateAsync("ST1-abc", "DEVICE1"));
        Assert.Equal((ErrorCode.ServiceRejected, (object)"unknown"), (refused.Code, refused.Detail));
    }

    [Fact]
    public async Task NothingListeningIsUnreachable()
    {
        var refused = await Assert.ThrowsAsync<CoreException>(() => Client(FreePort()).ActivateAsync("ST1-abc", "DEVICE1", "pc"));
        Assert.Equal(ErrorCode.ServiceUnreachable, refused.Code);
    }
}
