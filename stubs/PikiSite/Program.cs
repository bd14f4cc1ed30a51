// A stand-in for the streaming site, which can't be reached from here. It serves the three calls
// the app makes (log in, read a stream's comments, post a comment) and the commenters' pictures,
// from memory, on 127.0.0.1. Comments exist only once somebody posts them.
//
//   mono PikiSite.exe PORT EMAIL:PASSWORD:NAME [EMAIL:PASSWORD:NAME ...]
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace PikiSite;

public sealed class StubSite : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string root;
    private readonly List<string[]> accounts;
    private readonly Dictionary<string, string> namesByToken = new();
    private readonly Dictionary<string, List<Dictionary<string, object>>> streams = new();

    /// <param name="accounts">Each as "email:password:name".</param>
    public StubSite(int port, IEnumerable<string> accounts)
    {
        root = "http://127.0.0.1:" + port + "/";
        this.accounts = accounts.Select(a => a.Split(new[] { ':' }, 3)).ToList();
        listener.Prefixes.Add(root);
    }

    public static void Main(string[] args)
    {
        using StubSite site = new(int.Parse(args[0]), args.Skip(1));
        site.Start();
        Console.WriteLine("Serving on " + site.root);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                // A client that hangs up mid-answer costs only its own request.
                try
                {
                    HttpListenerContext context = listener.GetContext();
                    lock (streams) Answer(context);
                }
                catch (Exception) { }
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose() => listener.Close();

    private void Answer(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        string[] path = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
        if (request.HttpMethod == "POST" && path.SequenceEqual(new[] { "api", "login" }))
        {
            JsonElement login = JsonDocument.Parse(body).RootElement;
            string[] account = accounts.FirstOrDefault(a => a[0] == login.GetProperty("email").GetString() && a[1] == login.GetProperty("password").GetString());
            if (account == null) { Reply(context, 401, new { error = "Wrong email or password." }); return; }
            string token = Guid.NewGuid().ToString("N");
            namesByToken[token] = account[2];
            Reply(context, 200, new { token, name = account[2] });
        }
        else if (path.Length == 4 && path[0] == "api" && path[1] == "streams" && path[3] == "comments")
        {
            if (!streams.TryGetValue(path[2], out var comments)) streams[path[2]] = comments = new();
            if (request.HttpMethod == "GET")
            {
                long after = long.Parse(request.QueryString["after"] ?? "0");
                Reply(context, 200, comments.Where(c => (long)c["id"] > after));
                return;
            }
            string auth = request.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || !namesByToken.TryGetValue(auth.Substring(7), out string name)) { Reply(context, 401, new { error = "Log in to comment." }); return; }
            Dictionary<string, object> comment = new()
            {
                ["id"] = (long)comments.Count + 1,
                ["user"] = name,
                ["text"] = JsonDocument.Parse(body).RootElement.GetProperty("text").GetString(),
                ["avatarUrl"] = root + "avatars/" + Uri.EscapeDataString(name) + ".png"
            };
            comments.Add(comment);
            Reply(context, 200, comment);
        }
        else if (path.Length == 2 && path[0] == "avatars" && accounts.Any(a => a[2] + ".png" == path[1]))
        {
            context.Response.ContentType = "image/png";
            using Bitmap picture = DrawAvatar(path[1].Substring(0, path[1].Length - 4));
            picture.Save(context.Response.OutputStream, ImageFormat.Png);
            context.Response.Close();
        }
        else Reply(context, 404, new { error = "Not found." });
    }

    /// <summary>
    /// A disc on a background, both in colours taken from the name.
    /// </summary>
    private static Bitmap DrawAvatar(string name)
    {
        Bitmap picture = new(48, 48);
        using Graphics graphics = Graphics.FromImage(picture);
        int hash = name.Aggregate(17, (h, c) => h * 31 + c);
        graphics.Clear(Color.FromArgb(255, hash & 0xFF, (hash >> 8) & 0xFF, (hash >> 16) & 0xFF));
        using SolidBrush disc = new(Color.FromArgb(255, (hash >> 16) & 0xFF, hash & 0xFF, (hash >> 24) & 0xFF));
        graphics.FillEllipse(disc, 8, 8, 32, 32);
        return picture;
    }

    private static void Reply(HttpListenerContext context, int status, object value)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }
}
