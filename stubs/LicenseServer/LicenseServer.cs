// Stand-in for the WeldeLix licence server's HTTP API (api.php), which cannot be had here.
// It always refuses: every check answers "expired", and no key is ever activated.
// Start: dotnet run --project stubs/LicenseServer [prefix]   (default http://127.0.0.1:8085/)
using System.Collections.Generic;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace JalvaNor.Stubs
{
    public static class LicenseServer
    {
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8085/";
            Start(prefix);
            System.Console.WriteLine($"Licence server stand-in: {prefix}api.php");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    try { Answer(await listener.GetContextAsync()); }
                    catch { /* the listener stopped, or the client left */ }
                }
            });
            return listener;
        }

        private static void Answer(HttpListenerContext ctx)
        {
            if (!ctx.Request.Url!.AbsolutePath.EndsWith("/api.php"))
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
                return;
            }
            var query = ctx.Request.QueryString;
            var answer = query["action"] switch
            {
                "check"      => new Dictionary<string, string> { ["status"] = "expired" },
                "activate"   => Refuse($"License key {query["key"]} is not valid."),
                "deactivate" => Refuse($"No active license for machine {query["mid"]}."),
                null         => Refuse("No action given."),
                var other    => Refuse($"Unknown action: {other}."),
            };
            ctx.Response.ContentType = "application/json";
            ctx.Response.Close(JsonSerializer.SerializeToUtf8Bytes(answer), false);
        }

        private static Dictionary<string, string> Refuse(string message) =>
            new() { ["status"] = "refused", ["message"] = message };
    }
}
