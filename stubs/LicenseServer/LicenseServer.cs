/*
 * Stand-in for the licence server that LicenseAccount talks to, not the real service. It holds no
 * accounts or sessions, issues no token, certificate or key and never answers 200: a request with a
 * bearer token gets 401 session_expired, any other request to the API gets 403, and the rest 404.
 * Started with a port, it listens on loopback only and prints the address for ZENBETRA_LICENSE_URL.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal static class LicenseServer
{
    private static readonly string[] Paths = { "password-login", "register", "code", "reset-password", "check", "status", "redeem", "logout" };

    public static HttpListener Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(delegate()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                Answer(context);
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    private static void Answer(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        string path = request.Url.AbsolutePath;
        int status = 404;
        var body = new Dictionary<string, object> { {"error", "Not found."} };
        if (request.HttpMethod == "POST" && path.StartsWith("/api/") && Array.IndexOf(Paths, path.Substring(5)) >= 0)
        {
            if ((request.Headers["Authorization"] ?? "").StartsWith("Bearer "))
            {
                // It holds no sessions, so every token has expired.
                status = 401;
                body = new Dictionary<string, object> { {"error", "Your session expired. Sign in again with your email and password."}, {"code", "session_expired"} };
            }
            else
            {
                status = 403;
                body["error"] = "This stand-in licence server grants nothing.";
            }
        }
        byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = data.Length;
        context.Response.OutputStream.Write(data, 0, data.Length);
        context.Response.Close();
    }

    public static int Main(string[] args)
    {
        int port;
        if (args.Length != 1 || !int.TryParse(args[0], out port))
        {
            Console.Error.WriteLine("Usage: LicenseServer <port>");
            return 1;
        }
        Start(port);
        Console.WriteLine("ZENBETRA_LICENSE_URL=http://127.0.0.1:" + port);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
