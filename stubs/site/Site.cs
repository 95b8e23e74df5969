// Stand-in for the download site that LorleRel talks to, on 127.0.0.1 only. It serves the files of
// one folder, honours "Range: bytes=N-", sets a session cookie on any answer to a request without
// one, and answers a POST (with the file) only when it carries a session cookie that it gave.
// Run: dotnet run --project stubs/site -- FOLDER PORT
using System.Net;

public static class Site
{
    static readonly HashSet<string> sessions = new();

    public static void Main(string[] args)
    {
        Start(args[0], int.Parse(args[1]));
        Console.WriteLine($"serving {args[0]} at http://127.0.0.1:{args[1]}/");
        Thread.Sleep(Timeout.Infinite);
    }

    public static void Start(string folder, int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(() => Serve(context, folder));
            }
        });
    }

    static void Serve(HttpListenerContext context, string folder)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            string session = request.Cookies["session"]?.Value;
            bool known;
            lock (sessions) known = session != null && sessions.Contains(session);
            if (session == null)
            {
                session = Guid.NewGuid().ToString("N");
                lock (sessions) sessions.Add(session);
                response.AppendHeader("Set-Cookie", $"session={session}; Path=/");
            }
            string path = Path.Combine(folder, Uri.UnescapeDataString(request.Url.AbsolutePath.TrimStart('/')));
            if (request.HttpMethod == "POST" && !known)
                response.StatusCode = 403;
            else if (!File.Exists(path))
                response.StatusCode = 404;
            else
            {
                using var file = File.OpenRead(path);
                long from = 0;
                string range = request.Headers["Range"];
                if (range != null && range.StartsWith("bytes=") && range.EndsWith("-"))
                {
                    from = long.Parse(range[6..^1]);
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", $"bytes {from}-{file.Length - 1}/{file.Length}");
                }
                file.Seek(from, SeekOrigin.Begin);
                response.ContentLength64 = file.Length - from;
                file.CopyTo(response.OutputStream);
            }
        }
        catch (Exception) { } // the client may close before the whole file is sent
        finally { try { response.Close(); } catch (Exception) { } }
    }
}
