// Stand-in for a Roku player on the LAN: answers SSDP M-SEARCH for roku:ecp with its ECP location
// on this machine, and takes ECP keypress and launch POSTs, which it logs.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs;

public static class Roku
{
    public static void Map(WebApplication app)
    {
        // Only logged and answered 200 for any key or app id; a real Roku acts on them.
        app.MapPost("/keypress/{key}", (string key) => Log("keypress " + key));
        app.MapPost("/launch/{appId}", (string appId) => Log("launch " + appId));
        app.Lifetime.ApplicationStarted.Register(() =>
            _ = AnswerAsync(new Uri(app.Urls.First()).Port, app.Lifetime.ApplicationStopping));
    }

    private static IResult Log(string action)
    {
        Console.WriteLine("roku: " + action);
        return Results.Ok();
    }

    private static async Task AnswerAsync(int ecpPort, CancellationToken ct)
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        udp.ExclusiveAddressUse = false;
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, 1900));
        udp.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"));
        Console.WriteLine($"roku: ssdp on udp :1900, ecp on :{ecpPort}");
        while (!ct.IsCancellationRequested)
        {
            var query = await udp.ReceiveAsync(ct);
            var lines = Encoding.ASCII.GetString(query.Buffer).Split("\r\n");
            if (!lines[0].StartsWith("M-SEARCH ") || !lines.Any(l => l.Replace(" ", "").Equals("ST:roku:ecp", StringComparison.OrdinalIgnoreCase)))
                continue;
            // Real players report their LAN address on port 8060, not 127.0.0.1.
            var reply = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 200 OK\r\nST: roku:ecp\r\nLOCATION: http://127.0.0.1:{ecpPort}/\r\nUSN: uuid:roku:ecp:{ecpPort}\r\n\r\n");
            await udp.SendAsync(reply, query.RemoteEndPoint, ct);
        }
    }
}
