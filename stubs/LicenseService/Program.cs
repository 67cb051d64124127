// Stand-in for the LanraVia licensing service (api/activate, api/deactivate), which cannot be
// reached from here. It knows no licence: it refuses every request, in the form
// LicenseServiceClient reads (an HTTP error status with a JSON body carrying a "code"), and never
// issues a token. Usage: dotnet run --project stubs/LicenseService -- 127.0.0.1 5080
using System.Net;
using System.Text;

var address = args.Length > 0 ? args[0] : "127.0.0.1";
var port = args.Length > 1 ? int.Parse(args[1]) : 5080;
using var service = LanraVia.Stubs.LicenseServiceStub.Start(address, port);
Console.WriteLine($"Licensing stand-in on http://{address}:{port}/ (it refuses everything); Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;

namespace LanraVia.Stubs
{
    public static class LicenseServiceStub
    {
        /// <summary>Starts answering on http://address:port/ until the listener is disposed.</summary>
        public static HttpListener Start(string address, int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://{address}:{port}/");
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception error) when (error is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
                    Refuse(context);
                }
            });
            return listener;
        }

        private static void Refuse(HttpListenerContext context)
        {
            var path = context.Request.Url?.AbsolutePath.Trim('/') ?? "";
            var known = context.Request.HttpMethod == "POST" && path is "api/activate" or "api/deactivate";
            var body = Encoding.UTF8.GetBytes(known ? "{\"code\":\"unknown\"}" : "{\"code\":\"not-found\"}");
            context.Response.StatusCode = known ? 403 : 404;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body);
            context.Response.Close();
        }
    }
}
