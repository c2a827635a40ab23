// Stand-in for the ObneTix license platform server, so the add-ons can run away from the real
// one. It is not the platform. Its license plane always refuses: /activate answers the invalid-key
// error, and /validate, /support/redeem, /feed-token, /usage-report, /sensei-key, /sensei-chat and
// /notify-email are refused. Its support plane's /support-bundle really works: each zip is stored
// in its own folder under support-bundles/ with its customer, license, product, machine and note
// headers, and answered with a new reference.
// Usage: ObneTixPlatform <port>   (listens on 127.0.0.1; point OBNETIX_API_BASE at it)
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace ObneTixPlatform
{
    internal static class Program
    {
        private static int _bundles;

        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"ObneTix platform stand-in on http://127.0.0.1:{port} - the license plane refuses everything");
            while (true)
            {
                var ctx = listener.GetContext();
                try { Handle(ctx); }
                catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
                finally { ctx.Response.Close(); }
            }
        }

        private static void Handle(HttpListenerContext ctx)
        {
            var path = ctx.Request.Url.AbsolutePath;
            Console.WriteLine(ctx.Request.HttpMethod + " " + path);
            switch (path)
            {
                case "/activate":
                    Answer(ctx, 400, "{\"error\":\"key_invalid\"}");
                    break;
                case "/support/redeem":
                    Answer(ctx, 403, "{\"ok\":false,\"error\":\"invalid_key\"}");
                    break;
                case "/validate":
                case "/feed-token":
                case "/usage-report":
                case "/sensei-key":
                case "/sensei-chat":
                case "/notify-email":
                    Answer(ctx, 403, "{\"error\":\"refused\"}");
                    break;
                case "/support-bundle" when ctx.Request.HttpMethod == "POST":
                    StoreBundle(ctx);
                    break;
                default:
                    Answer(ctx, 404, "{\"error\":\"not_found\"}");
                    break;
            }
        }

        private static void StoreBundle(HttpListenerContext ctx)
        {
            var reference = $"SB-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Interlocked.Increment(ref _bundles)}";
            var dir = Directory.CreateDirectory(Path.Combine("support-bundles", reference)).FullName;
            using (var file = File.Create(Path.Combine(dir, "bundle.zip")))
                ctx.Request.InputStream.CopyTo(file);
            var headers = new[] { "Customer", "License", "Product", "Machine", "Note" }
                .Select(h => h + ": " + (ctx.Request.Headers["X-Ts-" + h] ?? ""));
            File.WriteAllLines(Path.Combine(dir, "headers.txt"), headers);
            Console.WriteLine("stored " + dir);
            Answer(ctx, 200, "{\"ok\":true,\"reference\":\"" + reference + "\"}");
        }

        private static void Answer(HttpListenerContext ctx, int status, string json)
        {
            var body = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
