// Stand-in for the local writing service that the tray host watches: not the real service.
// Answers only what the tray calls on 127.0.0.1:<port> (first argument, 8899 without one):
// GET /api/ping -> 200; POST /api/shutdown -> 200, then it exits; anything else -> 404.
// Each request adds a line to data/logs/app.log beside this exe, the run log the tray opens.
using System;
using System.IO;
using System.Net;

static class ServiceStub {
    static void Main(string[] args) {
        int port = 8899;
        if (args.Length > 0) port = int.Parse(args[0]);
        string logs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "logs");
        Directory.CreateDirectory(logs);
        HttpListener http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        bool running = true;
        while (running) {
            HttpListenerContext ctx = http.GetContext();
            string method = ctx.Request.HttpMethod, path = ctx.Request.Url.AbsolutePath;
            File.AppendAllText(Path.Combine(logs, "app.log"), DateTime.Now.ToString("s") + " " + method + " " + path + "\n");
            int status = 404;
            if (method == "GET" && path == "/api/ping") status = 200;
            if (method == "POST" && path == "/api/shutdown") { status = 200; running = false; }
            ctx.Response.StatusCode = status;
            ctx.Response.Close();
        }
        http.Stop();
    }
}
