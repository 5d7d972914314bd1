/*
 * Serves files from the update-server folder over HTTP on a free loopback port. The server starts
 * once, on first use of the class, and every test shares it; Connect points new UpdateService
 * instances at it through an environment variable.
 */
using System.Net;
using System.Net.Sockets;
using CalneRen;

namespace CalneRen.Tests;

// Serves stubs/update-server, copied beside the tests, on 127.0.0.1 as the update server does.
internal static class StubServer
{
    private static readonly string Root = Path.Combine(AppContext.BaseDirectory, "update-server");
    private static readonly string Url = Start();

    // An UpdateService pointed at the stub server by its DMU97K_UPDATE_URL setting.
    public static UpdateService Connect()
    {
        Environment.SetEnvironmentVariable("DMU97K_UPDATE_URL", Url);
        return new UpdateService();
    }

    private static string Start()
    {
        // Port 0 makes the system choose a free port; the probe is stopped so that HttpListener
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();

        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true) Serve(await listener.GetContextAsync());
        });
        return url;
    }

    private static void Serve(HttpListenerContext context)
    {
        // The unescaped URL path is joined under Root, so "/Data/a.dat" is read from
        // Root/Data/a.dat.
        var path = Path.Combine(Root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/')));
        if (File.Exists(path))
        {
            var bytes = File.ReadAllBytes(path);
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes);
        }
        else
        {
            // UpdateServiceTests expects this 404 to surface as HttpRequestException.
            context.Response.StatusCode = 404;
        }
        context.Response.Close();
    }
}
