// Stand-in for the product's file-sharing server: an HTTP/1.1 server on 127.0.0.1 only, answering the requests
// that the client (uploader 003/009, agent 007, add-in 004 through the agent, remote disk 005) sends. Users come
// from arguments or a users file; files, keys, messages and links are really stored in the data folder.
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace SelveNor.ServerStandIn;

/// <summary>An error reply in the shape the client parses: {"errors":[text],"code":name}; the client's
/// parser finds "error/code" at the top level because it skips a missing first path segment.</summary>
sealed class HttpError(int status, string message, string code = null) : Exception(message)
{
    public int Status => status;
    public string Code => code;
}

/// <summary>A reply built under the store lock and sent after it: bytes, or a stored file streamed out.</summary>
sealed class Reply
{
    public int Status = 200;
    public string ContentType = "application/json; charset=utf-8";
    public byte[] Body = [];
    public string FilePath, FileName;
    public Dictionary<string, string> Headers = new();

    static readonly System.Text.Json.JsonSerializerOptions plain = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static Reply Json(JsonNode node, int status = 200) => new() { Status = status, Body = Encoding.UTF8.GetBytes(node.ToJsonString(plain)) };

    public static Reply Text(string text, string type = "text/plain; charset=utf-8", int status = 200) =>
        new() { Status = status, ContentType = type, Body = Encoding.UTF8.GetBytes(text) };

    public static Reply File(string path, string name, string type) => new() { FilePath = path, FileName = name, ContentType = type };
}

/// <summary>One request: unescaped path segments, query, body spooled to a file, and the signed-in user.</summary>
sealed class Req
{
    public string Method, BodyFile, ContentType, BaseUrl, Authorization;
    public string[] Seg;
    public NameValueCollection Query;
    public User User;
    public ApiKey Key;

    public string Q(string name) => Query[name];

    public byte[] BodyBytes() => BodyFile == null ? [] : File.ReadAllBytes(BodyFile);

    public JsonNode Json()
    {
        var text = BodyFile == null ? "" : File.ReadAllText(BodyFile);
        if (string.IsNullOrWhiteSpace(text))
            return new JsonObject();
        try { return JsonNode.Parse(text); }
        catch (System.Text.Json.JsonException ex) { throw new HttpError(400, "Malformed JSON: " + ex.Message); }
    }

    /// <summary>Matches method and path; "*" takes any one segment, returned in order.</summary>
    public bool Is(string method, string pattern, out string[] args)
    {
        args = null;
        var parts = pattern.Length == 0 ? [] : pattern.Split('/');
        if (Method != method || parts.Length != Seg.Length)
            return false;
        var found = new List<string>();
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i] == "*")
                found.Add(Seg[i]);
            else if (parts[i] != Seg[i])
                return false;
        }
        args = found.ToArray();
        return true;
    }

    public bool Is(string method, string pattern) => Is(method, pattern, out _);

    /// <summary>Basic credentials: (api key, "x") from the client, or (email, password) from a browser.</summary>
    public (string Name, string Password) Basic()
    {
        if (Authorization == null || !Authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            return (null, null);
        try
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(Authorization[6..].Trim()));
            int colon = pair.IndexOf(':');
            return colon < 0 ? (pair, "") : (pair[..colon], pair[(colon + 1)..]);
        }
        catch (FormatException) { return (null, null); }
    }
}

static class Program
{
    static int Main(string[] args)
    {
        Console.WriteLine("SelveNor server stand-in: a small replacement for the product's file-sharing server (127.0.0.1 only).");
        int port = 8123;
        string data = null;
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("missing value after " + args[i]);
                switch (args[i])
                {
                    case "--port": port = int.Parse(Next()); break;
                    case "--data": data = Next(); break;
                    case "--user": AddUser(Next()); break;
                    case "--users":
                        foreach (var line in File.ReadAllLines(Next()))
                            if (line.Trim().Length > 0 && !line.TrimStart().StartsWith('#'))
                                AddUser(line.Trim());
                        break;
                    case "--key-days": Store.KeyLifetime = TimeSpan.FromDays(double.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture)); break;
                    default: throw new ArgumentException("unknown argument " + args[i]);
                }
            }
            if (data == null || Store.Users.Count == 0)
                throw new ArgumentException("--data and at least one user are required");
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or IOException)
        {
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine("usage: SelveNor.ServerStandIn --port N (0 = any free port) --data FOLDER " +
                "(--user email:password[:admin] ... | --users FILE with such lines) [--key-days D]");
            return 2;
        }
        Store.Load(data);
        RemoteDiskApi.ScanShares();
        Store.Save();
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"Listening on http://127.0.0.1:{port}/ with data in {Store.Root}");
        while (true)
        {
            var context = listener.GetContext();
            Task.Run(() => HandleAsync(context));
        }
    }

    static void AddUser(string spec)
    {
        var parts = spec.Split(':');
        if (parts.Length < 2 || parts[0].Length == 0)
            throw new ArgumentException("user must be email:password[:admin]: " + spec);
        bool admin = parts.Length > 2 && parts[^1] == "admin";
        Store.Users.Add(new User { Email = parts[0], Password = string.Join(':', parts[1..(admin ? ^1 : ^0)]), Admin = admin });
    }

    static async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        Reply reply;
        var rq = new Req
        {
            Method = request.HttpMethod,
            Seg = request.Url.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray(),
            Query = request.QueryString,
            ContentType = request.ContentType,
            Authorization = request.Headers["Authorization"],
            BaseUrl = request.Url.GetLeftPart(UriPartial.Authority) + "/",
        };
        try
        {
            if (request.HasEntityBody)
            {
                rq.BodyFile = Path.Combine(Store.Dir("tmp"), Store.NewId());
                using var spool = File.Create(rq.BodyFile);
                await request.InputStream.CopyToAsync(spool);
            }
            lock (Store.Lock)
            {
                reply = Route(rq);
                if (rq.Method != "GET" || Store.Dirty)
                    Store.Save();
            }
        }
        catch (HttpError ex)
        {
            reply = Error(ex.Status, ex.Message, ex.Code);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            reply = Error(500, ex.Message, "UnknownError");
        }
        finally
        {
            if (rq.BodyFile != null && File.Exists(rq.BodyFile))
                File.Delete(rq.BodyFile);
        }
        Console.WriteLine($"{rq.Method} {request.RawUrl} -> {reply.Status}");
        await SendAsync(context.Response, reply);
    }

    public static Reply Error(int status, string message, string code = null)
    {
        var body = new JsonObject { ["errors"] = new JsonArray(message) };
        if (code != null)
            body["code"] = code;
        return Reply.Json(body, status);
    }

    static async Task SendAsync(HttpListenerResponse response, Reply reply)
    {
        try
        {
            response.StatusCode = reply.Status;
            response.ContentType = reply.ContentType;
            foreach (var header in reply.Headers)
                response.Headers[header.Key] = header.Value;
            if (reply.FilePath != null)
            {
                response.Headers["Content-Disposition"] = "attachment; filename*=UTF-8''" + Uri.EscapeDataString(reply.FileName);
                using var file = File.OpenRead(reply.FilePath);
                response.ContentLength64 = file.Length;
                await file.CopyToAsync(response.OutputStream);
            }
            else
            {
                response.ContentLength64 = reply.Body.Length;
                await response.OutputStream.WriteAsync(reply.Body);
            }
            response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
        {
            Console.Error.WriteLine("send failed: " + ex.Message);
            response.Abort();
        }
    }

    static Reply Route(Req rq)
    {
        if (rq.Method == "OPTIONS")
            return new Reply { Body = "{}"u8.ToArray(), Headers = { ["Allow"] = "OPTIONS, GET, POST, PUT, DELETE" } };
        var reply = MailApi.RoutePublic(rq);
        if (reply != null)
            return reply;
        Authenticate(rq);
        return MailApi.Route(rq) ?? RemoteDiskApi.Route(rq)
            ?? throw new HttpError(404, "No such resource: " + rq.Method + " /" + string.Join('/', rq.Seg), "ResourceNotFound");
    }

    /// <summary>Every request but the public ones carries "Authorization: Basic base64(key:x)".</summary>
    public static void Authenticate(Req rq)
    {
        var (name, _) = rq.Basic();
        if (string.IsNullOrEmpty(name))
            throw new HttpError(401, "API key required", "NoApiKey");
        if (!Store.Db.Keys.TryGetValue(name, out var key) || Store.FindUser(key.Email) is not { } user)
            throw new HttpError(401, "Invalid API key", "InvalidApiKey");
        if (key.ExpiresAt < DateTime.UtcNow)
            throw new HttpError(401, "API key expired", "InvalidApiKey");
        rq.Key = key;
        rq.User = user;
    }
}
