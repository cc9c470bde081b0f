// Stand-in for the product's file-sharing server: the uploader's API (login and keys, account settings,
// chunked uploads, attachments, messages with download links, file links, file requests, logout), the
// browser sign-in page and the public download and file-request pages.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SelveNor.ServerStandIn;

/// <summary>
/// Serves the uploader's API from a local store. RoutePublic handles the paths that need no key:
/// settings, login, browser sign-in, downloads and file-request pages. Route handles the calls of a
/// signed-in key, and each returns null for a path it does not know. An upload goes to a tmp file
/// and is joined chunk by chunk through the store. Finish then moves the complete file to
/// attachments/&lt;id&gt;, hashes it and marks a blocked extension, and messages and links refer to
/// the attachment by its id. AttachmentJson reports assembled, processed and av_scanned as fixed
/// true values.
/// </summary>
static class MailApi
{
    /// <summary>The API version reported as user/version_numeric: 37000 is the current protocol (uniform upload URLs).</summary>
    const int VersionNumeric = 37000;

    public static Reply RoutePublic(Req rq)
    {
        string[] a;
        if (rq.Is("GET", ""))
            return Reply.Json(new JsonObject
            {
                ["settings"] = new JsonObject
                {
                    ["api_enabled"] = true,
                    ["api_web"] = new JsonObject
                    {
                        ["auth_url"] = rq.BaseUrl + "auth",
                        ["logout_url"] = rq.BaseUrl + "session/api/logout",
                        ["saml_authentication"] = "Unsupported",
                    },
                },
                ["message"] = "SelveNor server stand-in",
            });
        if (rq.Is("POST", "login"))
        {
            var user = rq.Json()["user"];
            var found = Store.CheckPassword(Str(user?["email"]), Str(user?["password"]))
                ?? throw new HttpError(401, "Incorrect email or password", "InvalidPassword");
            var key = Store.IssueKey(found);
            return Reply.Json(new JsonObject { ["user"] = new JsonObject { ["email"] = found.Email, ["api_key"] = key.Key, ["api_key_expires_at"] = KeyExpiry(key) } });
        }
        if (rq.Is("GET", "auth") || rq.Is("POST", "auth"))
            return SignInPage(rq);
        if (rq.Is("GET", "download/*/*", out a))
            return Download(rq, a[0]);
        if (rq.Is("GET", "requests/*", out a) || rq.Is("POST", "requests/*", out a))
            return FileRequestPage(rq, a[0]);
        return null;
    }

    public static Reply Route(Req rq)
    {
        // Servers with JsRestV1 and uploads of version 37000 put the attachment calls under "message/".
        if (rq.Seg.Length > 1 && rq.Seg[0] == "message" && rq.Seg[1] == "attachments")
            rq.Seg = rq.Seg[1..];
        string[] a;
        var db = Store.Db;
        if (rq.Is("GET", "account"))
            return Reply.Json(new JsonObject { ["user"] = Account(rq.User, rq.Key) });
        if (rq.Is("GET", "account/api_key"))
        {
            var user = Store.FindUser(rq.Q("email")) ?? throw new HttpError(404, "No such user", "ResourceNotFound");
            if (user != rq.User && !rq.User.Admin)
                throw new HttpError(403, "Only an administrator may get another user's API key");
            var key = Store.IssueKey(user);
            return Reply.Json(new JsonObject { ["user"] = new JsonObject { ["email"] = user.Email, ["api_key"] = key.Key, ["api_key_expires_at"] = KeyExpiry(key) } });
        }
        if (rq.Is("POST", "attachments/binary_upload") || rq.Is("POST", "attachments/upload"))
            return BinaryUpload(rq);
        if (rq.Is("GET", "attachments/binary_upload") || rq.Is("GET", "attachments/upload"))
            return CheckChunk(rq);
        if (rq.Is("POST", "attachments"))
            return MultipartUpload(rq);
        if (rq.Is("GET", "attachments/unattached"))
            return Reply.Json(new JsonObject { ["attachments"] = new JsonArray(Owned(rq).Where(x => x.MessageId == null).Select(x => (JsonNode)AttachmentJson(x)).ToArray()) });
        if (rq.Is("GET", "attachments/available_chunks"))
            return AvailableChunks(rq);
        if (rq.Is("GET", "attachments.json"))
            return Reply.Json(new JsonObject
            {
                ["attachments"] = new JsonArray(Owned(rq).OrderBy(x => x.CreatedAt).Select(x => (JsonNode)new JsonObject
                {
                    ["id"] = x.Id, ["filename"] = x.FileName, ["size"] = x.Size, ["created_at"] = Store.Iso(x.CreatedAt),
                    ["checksum"] = Convert.ToBase64String(Convert.FromHexString(x.Sha1)),
                }).ToArray())
            });
        if (rq.Is("GET", "attachments/*", out a))
            return Reply.Json(new JsonObject { ["attachment"] = AttachmentJson(OwnedAttachment(rq, a[0])) });
        if (rq.Is("DELETE", "attachments/*", out a))
        {
            DeleteAttachment(OwnedAttachment(rq, a[0]));
            return Reply.Json(new JsonObject { ["attachment"] = new JsonObject { ["id"] = a[0], ["deleted"] = true } });
        }
        if (rq.Is("DELETE", "message/*/delete_attachments", out a))
        {
            if (!db.Messages.TryGetValue(a[0], out var message) || message.Owner != rq.User.Email)
                throw new HttpError(404, "No such message", "ResourceNotFound");
            foreach (var id in message.Attachments)
                if (db.Attachments.TryGetValue(id, out var attachment) && attachment.Owner == rq.User.Email)
                    DeleteAttachment(attachment);
            return Reply.Json(new JsonObject { ["message"] = new JsonObject { ["id"] = message.Id, ["attachments_deleted"] = message.Attachments.Length } });
        }
        if (rq.Is("POST", "message"))
            return SendMessage(rq);
        if (rq.Is("POST", "message/valid_recipients"))
        {
            var all = Strings(rq.Json()["recipients"]);
            var errors = all.Where(r => !ValidEmail(r)).Select(r => r + " is not a valid e-mail address").ToArray();
            var reply = new JsonObject { ["recipients"] = new JsonArray(all.Where(ValidEmail).Select(r => (JsonNode)r).ToArray()) };
            if (errors.Length > 0)
                reply["errors"] = new JsonArray(errors.Select(e => (JsonNode)e).ToArray());
            return Reply.Json(reply);
        }
        if (rq.Is("POST", "link"))
        {
            var body = rq.Json()["link"] ?? throw new HttpError(422, "link is missing");
            var attachment = OwnedAttachment(rq, Str(body["attachment"]));
            var link = NewLink(attachment, null, Day(body["expires_at"]), 0, Bool(body["require_authentication"]), Str(body["password"]));
            link.Receipt = Bool(body["download_receipt"]);
            return Reply.Json(new JsonObject { ["link"] = new JsonObject { ["id"] = link.Token, ["url"] = LinkUrl(rq, link, attachment) } });
        }
        if (rq.Is("POST", "requests"))
            return CreateFileRequest(rq);
        if (rq.Is("DELETE", "session/api/logout"))
        {
            db.Keys.Remove(rq.Key.Key);
            return Reply.Json(new JsonObject { ["user"] = new JsonObject { ["email"] = rq.User.Email, ["logged_out"] = true } });
        }
        return null;
    }

    // Account settings: the user fields the client's settings engine reads, then <data>/account.json's "user" object over them.
    static JsonObject Account(User account, ApiKey key)
    {
        var user = new JsonObject
        {
            ["email"] = account.Email,
            ["api_key_expires_at"] = key == null ? null : KeyExpiry(key),
            ["version_numeric"] = VersionNumeric,
            ["can_use_messages"] = true,
            ["can_use_filelinks"] = true,
            ["can_use_file_requests"] = true,
            ["blocked_extensions"] = "exe,bat,cmd,com,scr,vbs",
            ["client_custom_settings"] = "",
        };
        var file = Path.Combine(Store.Root, "account.json");
        if (File.Exists(file) && JsonNode.Parse(File.ReadAllText(file))?["user"] is JsonObject overrides)
            foreach (var field in overrides)
                user[field.Key] = field.Value?.DeepClone();
        return user;
    }

    static string KeyExpiry(ApiKey key) => key.ExpiresAt.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

    static IEnumerable<Attachment> Owned(Req rq) => Store.Db.Attachments.Values.Where(x => x.Owner == rq.User.Email);

    static Attachment OwnedAttachment(Req rq, string id) =>
        id != null && Store.Db.Attachments.TryGetValue(id, out var a) && a.Owner == rq.User.Email ? a
            : throw new HttpError(404, "No such attachment: " + id, "ResourceNotFound");

    static JsonObject AttachmentJson(Attachment a)
    {
        var json = new JsonObject
        {
            ["id"] = a.Id, ["filename"] = a.FileName, ["size"] = a.Size, ["checksum"] = a.Sha1, ["content_type"] = a.ContentType,
            ["crc32"] = a.Crc32, ["assembled"] = true, ["processed"] = true, ["available"] = a.Blocked == null && !a.Infected,
            ["av_scanned"] = true, ["av_infected"] = a.Infected, ["created_at"] = Store.Iso(a.CreatedAt),
        };
        if (a.Blocked != null)
            json["content_blocked_message"] = a.Blocked;
        return json;
    }

    static string BlobPath(string id) => Path.Combine(Store.Dir("attachments"), id);

    static void DeleteAttachment(Attachment a)
    {
        File.Delete(BlobPath(a.Id));
        Store.Db.Attachments.Remove(a.Id);
        foreach (var link in Store.Db.Links.Values.Where(l => l.AttachmentId == a.Id).ToList())
            Store.Db.Links.Remove(link.Token);
    }

    // ---- uploads: whole files or numbered chunks, assembled on disk once every chunk is in ----

    static Reply BinaryUpload(Req rq)
    {
        var fileName = rq.Q("filename") ?? rq.Q("name") ?? throw new HttpError(422, "filename is missing");
        int.TryParse(rq.Q("chunks"), out var chunks);
        int.TryParse(rq.Q("chunk"), out var chunk);
        var body = rq.BodyFile ?? Path.Combine(Store.Dir("tmp"), Store.NewId());
        if (!File.Exists(body))
            File.WriteAllBytes(body, []);
        var done = StoreUpload(rq, fileName, rq.Q("name") ?? fileName, chunks, chunk, body, out var pending);
        if (done != null)
            return Reply.Json(new JsonObject { ["attachment"] = AttachmentJson(done) });
        // An intermediate chunk: no id yet, only what has arrived so far.
        return Reply.Json(new JsonObject
        {
            ["attachment"] = new JsonObject
            {
                ["filename"] = fileName, ["chunk"] = chunk, ["chunks"] = chunks, ["assembled"] = false,
                ["size"] = Directory.GetFiles(pending.ChunkDir).Sum(f => new FileInfo(f).Length),
            }
        });
    }

    /// <summary>Stores a whole file (chunks &lt;= 1) or one chunk; returns the attachment once the file is complete.</summary>
    static Attachment StoreUpload(Req rq, string fileName, string name, int chunks, int chunk, string source, out Pending pending)
    {
        pending = null;
        if (chunks <= 1)
            return Finish(rq.User, rq.Q("content_type"), fileName, source);
        var whole = Store.AddChunk(rq.User.Email + "\n" + name, rq.User.Email, name, fileName, chunks, chunk, source, out pending);
        return whole == null ? null : Finish(rq.User, rq.Q("content_type"), pending.FileName, whole);
    }

    /// <summary>Turns a complete file into an attachment: checksums from its bytes, the EICAR scan and the
    /// account's blocked extensions.</summary>
    static Attachment Finish(User user, string contentType, string fileName, string source)
    {
        var a = new Attachment { Id = Store.NewId(), Owner = user.Email, FileName = fileName, ContentType = contentType ?? Store.Mime(fileName), CreatedAt = DateTime.UtcNow };
        File.Move(source, BlobPath(a.Id), true);
        var hash = Store.Hash(BlobPath(a.Id));
        (a.Sha1, a.Crc32, a.Size, a.Infected) = (hash.Sha1, hash.Crc32, hash.Size, hash.Eicar);
        var blocked = (Account(user, null)["blocked_extensions"]?.ToString() ?? "").Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries);
        var extension = Path.GetExtension(fileName).TrimStart('.');
        if (blocked.Any(b => string.Equals(b.TrimStart('.'), extension, StringComparison.OrdinalIgnoreCase)))
            a.Blocked = "Files of type ." + extension + " are blocked on this server";
        Store.Db.Attachments[a.Id] = a;
        return a;
    }

    static Pending FindPending(Req rq, string name) => Store.Db.Pending.Where(kv => kv.Key.StartsWith(rq.User.Email + "\n", StringComparison.Ordinal))
        .Select(kv => kv.Value).FirstOrDefault(p => (p.Name == name || p.FileName == name) && Directory.Exists(p.ChunkDir));

    static Reply AvailableChunks(Req rq)
    {
        var pending = FindPending(rq, rq.Q("filename")) ?? throw new HttpError(404, "No upload in progress for " + rq.Q("filename"), "ResourceNotFound");
        return Reply.Json(new JsonObject
        {
            ["chunks"] = new JsonArray(Directory.GetFiles(pending.ChunkDir).Select(f => (JsonNode)new JsonObject
            {
                ["id"] = int.Parse(Path.GetFileName(f)), ["size"] = new FileInfo(f).Length,
            }).ToArray())
        });
    }

    /// <summary>GET on a chunk's upload URL: 200 when the server holds that chunk, 206 when it does not.</summary>
    static Reply CheckChunk(Req rq)
    {
        var pending = FindPending(rq, rq.Q("name") ?? rq.Q("filename"));
        var file = pending == null ? null : Path.Combine(pending.ChunkDir, rq.Q("chunk") ?? "0");
        bool held = file != null && File.Exists(file);
        return Reply.Json(new JsonObject { ["chunk"] = new JsonObject { ["id"] = rq.Q("chunk"), ["size"] = held ? new FileInfo(file).Length : 0 } }, held ? 200 : 206);
    }

    /// <summary>Multipart upload (policy IUploadInterface=MULTIPART): fields chunk, chunks, name and the file part
    /// Filedata; the reply is the attachment id as plain text, empty until the last chunk.</summary>
    static Reply MultipartUpload(Req rq)
    {
        var parts = Multipart(rq);
        string Field(string n) => parts.Where(p => p.Name == n && p.FileName == null).Select(p => WebUtility.HtmlDecode(Encoding.UTF8.GetString(p.Data))).FirstOrDefault();
        var file = parts.FirstOrDefault(p => p.FileName != null) ?? throw new HttpError(422, "Filedata is missing");
        int.TryParse(Field("chunks"), out var chunks);
        int.TryParse(Field("chunk"), out var chunk);
        var name = Field("name") ?? file.FileName;
        var source = Path.Combine(Store.Dir("tmp"), Store.NewId());
        File.WriteAllBytes(source, file.Data);
        var done = StoreUpload(rq, chunks > 1 ? name : file.FileName, name, chunks, chunk, source, out _);
        return Reply.Text(done?.Id ?? "");
    }

    sealed record Part(string Name, string FileName, byte[] Data);

    static List<Part> Multipart(Req rq)
    {
        var boundary = rq.ContentType?.Split(';').Select(s => s.Trim()).FirstOrDefault(s => s.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))?[9..].Trim('"')
            ?? throw new HttpError(415, "multipart/form-data with a boundary expected");
        var data = rq.BodyBytes();
        var delimiter = Encoding.ASCII.GetBytes("--" + boundary);
        var parts = new List<Part>();
        int position = data.AsSpan().IndexOf(delimiter);
        while (position >= 0)
        {
            int start = position + delimiter.Length;
            if (start + 1 < data.Length && data[start] == '-' && data[start + 1] == '-')
                break;
            int headerEnd = data.AsSpan(start).IndexOf("\r\n\r\n"u8);
            if (headerEnd < 0)
                break;
            headerEnd += start;
            int next = data.AsSpan(headerEnd + 4).IndexOf(delimiter);
            if (next < 0)
                break;
            next += headerEnd + 4;
            var headers = Encoding.UTF8.GetString(data, start, headerEnd - start);
            int end = Math.Max(headerEnd + 4, next - 2);
            parts.Add(new Part(Regex.Match(headers, "\\bname=\"([^\"]*)\"").Groups[1].Value,
                Regex.Match(headers, "filename=\"([^\"]*)\"") is { Success: true } m ? Path.GetFileName(m.Groups[1].Value) : null,
                data[(headerEnd + 4)..end]));
            position = next;
        }
        return parts;
    }

    // ---- messages, links and downloads ----

    static readonly Regex emailPattern = new(@"^[^@\s<>(),;:""\[\]\\]+@[A-Za-z0-9](?:[A-Za-z0-9-]*[A-Za-z0-9])?(?:\.[A-Za-z0-9](?:[A-Za-z0-9-]*[A-Za-z0-9])?)+$");

    static bool ValidEmail(string address) => address != null && emailPattern.IsMatch(address.Trim());

    static string[] Strings(JsonNode node) => node is JsonArray array ? array.Select(n => n?.ToString()).Where(s => s != null).ToArray()
        : node == null ? [] : [node.ToString()];

    static string Str(JsonNode node) => node?.ToString();

    static int Int(JsonNode node) => int.TryParse(node?.ToString(), out var value) ? value : 0;

    static bool Bool(JsonNode node) => node?.GetValueKind() switch
    {
        System.Text.Json.JsonValueKind.True => true,
        System.Text.Json.JsonValueKind.String => node.ToString() is "true" or "1",
        System.Text.Json.JsonValueKind.Number => node.ToString() != "0",
        _ => false,
    };

    static DateTime? Day(JsonNode node) => node == null ? null
        : Store.ParseDay(node.ToString()) ?? throw new HttpError(422, "expires_at must be yyyy-MM-dd: " + node);

    static Link NewLink(Attachment a, Message message, DateTime? expires, int maxDownloads, bool requireAuth, string password)
    {
        var link = new Link
        {
            Token = Store.NewSecret(), AttachmentId = a.Id, Owner = a.Owner, MessageId = message?.Id, ExpiresAt = expires,
            MaxDownloads = maxDownloads, RequireAuth = requireAuth, Password = string.IsNullOrEmpty(password) ? null : password,
        };
        Store.Db.Links[link.Token] = link;
        return link;
    }

    static string LinkUrl(Req rq, Link link, Attachment a) => rq.BaseUrl + "download/" + link.Token + "/" + Uri.EscapeDataString(a.FileName);

    static Reply SendMessage(Req rq)
    {
        var body = rq.Json()["message"] ?? throw new HttpError(422, "message is missing");
        var message = new Message
        {
            Id = Store.NewId(), Owner = rq.User.Email, Sender = Str(body["sender"]) ?? rq.User.Email,
            Subject = Str(body["subject"]) ?? "", Html = Str(body["message"]) ?? "",
            To = Strings(body["recipients"]), Cc = Strings(body["cc"]), Bcc = Strings(body["bcc"]), Attachments = Strings(body["attachments"]),
            ExpiresAt = Day(body["expires_at"]), ExpiresAfter = Int(body["expires_after"]),
            SendEmail = Bool(body["send_email"]), Private = Bool(body["private_message"]), RequireLogin = Bool(body["require_login"]),
            Authorization = Int(body["authorization"]), CreatedAt = DateTime.UtcNow,
        };
        var invalid = message.To.Concat(message.Cc).Concat(message.Bcc).Where(r => !ValidEmail(r)).ToArray();
        if (invalid.Length > 0)
            throw new HttpError(422, string.Join(", ", invalid) + (invalid.Length == 1 ? " is not a valid e-mail address" : " are not valid e-mail addresses"));
        var attachments = message.Attachments.Select(id => OwnedAttachment(rq, id)).ToList();
        if (attachments.FirstOrDefault(a => a.Infected || a.Blocked != null) is { } refused)
            throw new HttpError(422, refused.FileName + ": " + (refused.Blocked ?? "the file is infected"));
        var plain = new StringBuilder().Append(message.Sender).Append(" sent ").Append(attachments.Count == 0 ? "a message" : attachments.Count + " file(s)").Append(" with SelveNor");
        var html = new StringBuilder("<p>").Append(WebUtility.HtmlEncode(plain.ToString())).Append(":</p>\n<ul>\n");
        plain.Append(":\n");
        foreach (var a in attachments)
        {
            var url = LinkUrl(rq, NewLink(a, message, message.ExpiresAt, message.ExpiresAfter, message.RequireLogin || message.Private, null), a);
            a.MessageId ??= message.Id;
            plain.Append(a.FileName).Append(" (").Append(a.Size).Append(" bytes): ").Append(url).Append('\n');
            html.Append("<li><a href=\"").Append(WebUtility.HtmlEncode(url)).Append("\">").Append(WebUtility.HtmlEncode(a.FileName))
                .Append("</a> (").Append(a.Size).Append(" bytes)</li>\n");
        }
        html.Append("</ul>\n");
        var terms = (message.ExpiresAt is { } at ? "Links expire on " + at.AddDays(-1).ToString("yyyy-MM-dd") + ". " : "")
            + (message.ExpiresAfter > 0 ? "Each link expires after " + message.ExpiresAfter + " download(s). " : "")
            + (message.RequireLogin || message.Private ? "Recipients must sign in to download." : "");
        if (terms.Length > 0)
        {
            plain.Append(terms.Trim()).Append('\n');
            html.Append("<p>").Append(WebUtility.HtmlEncode(terms.Trim())).Append("</p>\n");
        }
        Store.Db.Messages[message.Id] = message;
        if (message.SendEmail)
            Outbox(message.Id, message.Sender, message.To, message.Cc, message.Bcc, message.Subject, message.Html + "\n<hr>\n" + html);
        return Reply.Json(new JsonObject
        {
            ["message"] = new JsonObject
            {
                ["id"] = message.Id, ["subject"] = message.Subject, ["plain"] = plain.ToString(), ["html"] = html.ToString(),
                ["recipients"] = new JsonArray(message.To.Select(r => (JsonNode)r).ToArray()),
            }
        });
    }

    /// <summary>The stand-in does not relay mail: a message it is asked to e-mail is written to &lt;data&gt;/outbox.</summary>
    static void Outbox(string id, string from, string[] to, string[] cc, string[] bcc, string subject, string html) =>
        File.WriteAllText(Path.Combine(Store.Dir("outbox"), id + ".eml"),
            $"From: {from}\r\nTo: {string.Join(", ", to)}\r\nCc: {string.Join(", ", cc)}\r\nBcc: {string.Join(", ", bcc)}\r\n" +
            $"Subject: {subject}\r\nDate: {DateTime.UtcNow:R}\r\nContent-Type: text/html; charset=utf-8\r\n\r\n{html}\r\n");

    static Reply Download(Req rq, string token)
    {
        var db = Store.Db;
        if (!db.Links.TryGetValue(token, out var link) || !db.Attachments.TryGetValue(link.AttachmentId, out var a))
            throw new HttpError(404, "No such link", "ResourceNotFound");
        if (link.ExpiresAt < DateTime.UtcNow || (link.MaxDownloads > 0 && link.Downloads >= link.MaxDownloads))
            throw new HttpError(410, "This link has expired");
        if (a.Infected || a.Blocked != null)
            throw new HttpError(403, a.Blocked ?? "The file is infected");
        var (name, password) = rq.Basic();
        var who = name == null ? null
            : db.Keys.TryGetValue(name, out var key) && key.ExpiresAt > DateTime.UtcNow ? Store.FindUser(key.Email) : Store.CheckPassword(name, password);
        var challenge = new Reply { Status = 401, ContentType = "text/plain; charset=utf-8", Headers = { ["WWW-Authenticate"] = "Basic realm=\"SelveNor\"" } };
        if (link.RequireAuth && who == null)
            return With(challenge, "Sign in to download this file");
        if (link.MessageId != null && db.Messages.TryGetValue(link.MessageId, out var message) && message.Private && who != null
            && who.Email != message.Owner && !message.To.Concat(message.Cc).Concat(message.Bcc).Contains(who.Email, StringComparer.OrdinalIgnoreCase))
            throw new HttpError(403, "This message is private to its recipients");
        if (link.Password != null && rq.Q("password") != link.Password && password != link.Password)
            return With(challenge, "This link needs its password");
        link.Downloads++;
        if (link.Receipt)
            link.Receipts.Add(Store.Iso(DateTime.UtcNow) + " " + (who?.Email ?? "anonymous"));
        Store.Dirty = true;
        return Reply.File(BlobPath(a.Id), a.FileName, a.ContentType);
    }

    static Reply With(Reply reply, string text)
    {
        reply.Body = Encoding.UTF8.GetBytes(text);
        return reply;
    }

    // ---- file requests ----

    static Reply CreateFileRequest(Req rq)
    {
        var body = rq.Json()["request"] ?? throw new HttpError(422, "request is missing");
        var request = new FileRequest
        {
            Token = Store.NewSecret(), Owner = rq.User.Email, Recipient = Str(body["recipient"]), Subject = Str(body["subject"]),
            Message = Str(body["message"]), ExpiresAt = Day(body["expires_at"]), Multiuse = Bool(body["multiuse"]),
            SendEmail = Bool(body["send_email"]), BccMyself = Bool(body["bcc_myself"]), CreatedAt = DateTime.UtcNow,
        };
        if (!string.IsNullOrEmpty(request.Recipient) && !ValidEmail(request.Recipient))
            throw new HttpError(422, request.Recipient + " is not a valid e-mail address");
        Store.Db.Requests[request.Token] = request;
        var url = rq.BaseUrl + "requests/" + request.Token;
        if (request.SendEmail && !string.IsNullOrEmpty(request.Recipient))
            Outbox("request-" + request.Token, request.Owner, [request.Recipient], [], request.BccMyself ? [request.Owner] : [], request.Subject ?? "File request",
                WebUtility.HtmlEncode(request.Message ?? "") + $"\n<p><a href=\"{url}\">Upload files for {WebUtility.HtmlEncode(request.Owner)}</a></p>");
        return Reply.Json(new JsonObject { ["request"] = new JsonObject { ["id"] = request.Token, ["url"] = url } });
    }

    /// <summary>The page a file request's URL opens: a form to upload files, stored as the requester's attachments.</summary>
    static Reply FileRequestPage(Req rq, string token)
    {
        if (!Store.Db.Requests.TryGetValue(token, out var request))
            return Page("File request", "<p>No such file request.</p>", 404);
        if (request.ExpiresAt < DateTime.UtcNow || (!request.Multiuse && request.Uses > 0))
            return Page("File request", "<p>This file request has expired.</p>", 410);
        if (rq.Method == "GET")
            return Page("File request", $"<p>{WebUtility.HtmlEncode(request.Owner)} asks you for files.</p><p>{WebUtility.HtmlEncode(request.Message ?? "")}</p>" +
                "<form method=\"post\" enctype=\"multipart/form-data\"><input type=\"file\" name=\"Filedata\" multiple> <button>Upload</button></form>");
        var files = Multipart(rq).Where(p => p.FileName is { Length: > 0 }).ToList();
        var owner = Store.FindUser(request.Owner) ?? throw new HttpError(410, "The requester's account is gone");
        foreach (var file in files)
        {
            var source = Path.Combine(Store.Dir("tmp"), Store.NewId());
            File.WriteAllBytes(source, file.Data);
            Finish(owner, null, file.FileName, source);
        }
        request.Uses++;
        return Page("File request", $"<p>{files.Count} file(s) received for {WebUtility.HtmlEncode(request.Owner)}. Thank you.</p>");
    }

    // ---- browser sign-in (settings/api_web/auth_url): the page hands the key to the agent on localhost:agent_port ----

    static Reply SignInPage(Req rq)
    {
        var form = rq.Method == "POST" ? System.Web.HttpUtility.ParseQueryString(rq.BodyFile == null ? "" : File.ReadAllText(rq.BodyFile)) : rq.Query;
        var port = int.TryParse(form["agent_port"], out var p) ? p : 0;
        string error = "";
        if (rq.Method == "POST")
        {
            if (Store.CheckPassword(form["email"], form["password"]) is { } user)
            {
                var key = Store.IssueKey(user);
                return port == 0 ? Page("Signed in", $"<p>Your API key: <code>{key.Key}</code></p>")
                    : Page("Signed in", $"<form id=\"f\" method=\"post\" action=\"http://localhost:{port}/\"><input type=\"hidden\" name=\"api_key\" value=\"{key.Key}\">" +
                        "<p>Signed in. Returning to the application...</p><button>Continue</button></form><script>document.getElementById('f').submit()</script>");
            }
            error = "<p><b>Incorrect email or password.</b></p>";
        }
        return Page("Sign in", error + "<form method=\"post\"><input type=\"hidden\" name=\"agent_port\" value=\"" + port + "\">" +
            "<p>E-mail <input name=\"email\"></p><p>Password <input name=\"password\" type=\"password\"></p><button>Sign in</button></form>",
            error.Length > 0 ? 401 : 200);
    }

    static Reply Page(string title, string body, int status = 200) =>
        Reply.Text($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title} - SelveNor</title></head><body><h1>{title}</h1>{body}</body></html>",
            "text/html; charset=utf-8", status);
}
