// Stand-in for the product's file-sharing server: its storage. Records live in <data>/db.json, file bytes
// under <data>/attachments, <data>/chunks and the share folder trees under <data>/shares.
using System.Security.Cryptography;
using System.Text.Json;

namespace SelveNor.ServerStandIn;

sealed class User { public string Email, Password; public bool Admin; }

sealed class ApiKey { public string Key, Email; public DateTime CreatedAt, ExpiresAt; }

sealed class Attachment
{
    public string Id, Owner, FileName, ContentType, Sha1, Crc32, MessageId, Blocked;
    public long Size;
    public bool Infected;
    public DateTime CreatedAt;
}

/// <summary>A chunked upload not yet complete; its chunks are files named by number in ChunkDir.</summary>
sealed class Pending { public string Owner, Name, FileName, ContentType, ChunkDir; public int Chunks; }

sealed class Message
{
    public string Id, Owner, Sender, Subject, Html;
    public string[] To, Cc, Bcc, Attachments;
    public DateTime? ExpiresAt;
    public int ExpiresAfter, Authorization;
    public bool SendEmail, Private, RequireLogin;
    public DateTime CreatedAt;
}

sealed class Link
{
    public string Token, AttachmentId, Owner, MessageId, Password;
    public DateTime? ExpiresAt;
    public int MaxDownloads, Downloads;
    public bool RequireAuth, Receipt;
    public List<string> Receipts = new();
}

sealed class FileRequest
{
    public string Token, Owner, Recipient, Subject, Message;
    public DateTime? ExpiresAt;
    public bool Multiuse, SendEmail, BccMyself;
    public int Uses;
    public DateTime CreatedAt;
}

sealed class Share
{
    public string Id, Name, Dir, RootId;
    public int? Revisions, Quota;
    public DateTime CreatedAt;
    public List<string> Accesses = new();
}

/// <summary>A folder or file of a share: a real entry at Path (relative to the share folder, "" for its root).</summary>
sealed class Node
{
    public string Id, ShareId, Path, Sha256, Crc32;
    public bool IsDir, Infected;
    public long Size;
    public DateTime CreatedAt, Stamp;
}

sealed class LogEntry
{
    public long Id;
    public string Action, Type, Item, Item2, UserId, ShareId, FolderId, FileId;
    public DateTime CreatedAt;
}

sealed class Db
{
    public Dictionary<string, ApiKey> Keys = new();
    public Dictionary<string, Attachment> Attachments = new();
    public Dictionary<string, Pending> Pending = new();
    public Dictionary<string, Message> Messages = new();
    public Dictionary<string, Link> Links = new();
    public Dictionary<string, FileRequest> Requests = new();
    public Dictionary<string, Share> Shares = new();
    public Dictionary<string, Node> Nodes = new();
    public List<LogEntry> Logs = new();
    public long NextLogId = 1;
}

static class Store
{
    public static readonly object Lock = new();
    public static Db Db = new();
    public static string Root;
    public static List<User> Users = new();
    public static TimeSpan KeyLifetime = TimeSpan.FromDays(14);
    /// <summary>Set when a GET changed a record (a download count, a newly seen file), so the request saves too.</summary>
    public static bool Dirty;

    static readonly JsonSerializerOptions options = new() { IncludeFields = true, WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    static string DbFile => System.IO.Path.Combine(Root, "db.json");

    public static string Dir(params string[] parts)
    {
        var dir = System.IO.Path.Combine([Root, .. parts]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static void Load(string root)
    {
        Root = System.IO.Path.GetFullPath(root);
        Directory.CreateDirectory(Root);
        if (File.Exists(DbFile))
            Db = JsonSerializer.Deserialize<Db>(File.ReadAllText(DbFile), options);
    }

    public static void Save()
    {
        var tmp = DbFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(Db, options));
        File.Move(tmp, DbFile, true);
        Dirty = false;
    }

    /// <summary>Files one chunk of a chunked upload under key; returns the assembled file once all chunks are in.</summary>
    public static string AddChunk(string key, string owner, string name, string fileName, int chunks, int chunk, string source, out Pending pending)
    {
        if (Db.Pending.TryGetValue(key, out pending) && (pending.Chunks != chunks || !Directory.Exists(pending.ChunkDir)))
        {
            if (Directory.Exists(pending.ChunkDir))
                Directory.Delete(pending.ChunkDir, true);
            pending = null;
        }
        if (pending == null)
            Db.Pending[key] = pending = new Pending { Owner = owner, Name = name, FileName = fileName, Chunks = chunks, ChunkDir = Dir("chunks", NewId()) };
        File.Move(source, System.IO.Path.Combine(pending.ChunkDir, chunk.ToString(System.Globalization.CultureInfo.InvariantCulture)), true);
        var parts = Directory.GetFiles(pending.ChunkDir).OrderBy(f => int.Parse(System.IO.Path.GetFileName(f))).ToArray();
        if (parts.Length < chunks)
            return null;
        var whole = System.IO.Path.Combine(Dir("tmp"), NewId());
        using (var output = File.Create(whole))
            foreach (var part in parts)
                using (var input = File.OpenRead(part))
                    input.CopyTo(output);
        Directory.Delete(pending.ChunkDir, true);
        Db.Pending.Remove(key);
        return whole;
    }

    public static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

    public static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();

    public static User FindUser(string email) =>
        Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));

    public static User CheckPassword(string email, string password)
    {
        var user = FindUser(email);
        return user != null && user.Password == password ? user : null;
    }

    public static ApiKey IssueKey(User user)
    {
        var key = new ApiKey { Key = NewSecret(), Email = user.Email, CreatedAt = DateTime.UtcNow, ExpiresAt = DateTime.UtcNow + KeyLifetime };
        Db.Keys[key.Key] = key;
        return key;
    }

    /// <summary>SHA1 (upper hex, as the client hashes), SHA-256 (lower hex, as 005 hashes) and CRC32 of a file.</summary>
    public static (string Sha1, byte[] Sha1Bytes, string Sha256, string Crc32, long Size, bool Eicar) Hash(string path)
    {
        using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        uint crc = 0xFFFFFFFF;
        long size = 0;
        bool eicar = false;
        var buffer = new byte[81920];
        var tail = "";
        using (var stream = File.OpenRead(path))
        {
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                sha1.AppendData(buffer, 0, read);
                sha256.AppendData(buffer, 0, read);
                for (int i = 0; i < read; i++)
                    crc = CrcTable[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
                // The anti-virus stand-in: the EICAR test signature marks a file infected.
                var text = tail + System.Text.Encoding.Latin1.GetString(buffer, 0, read);
                eicar |= text.Contains(EicarSignature, StringComparison.Ordinal);
                tail = text.Length > EicarSignature.Length ? text[^EicarSignature.Length..] : text;
                size += read;
            }
        }
        var sha1Bytes = sha1.GetHashAndReset();
        return (Convert.ToHexString(sha1Bytes), sha1Bytes, Convert.ToHexString(sha256.GetHashAndReset()).ToLowerInvariant(),
            (crc ^ 0xFFFFFFFF).ToString("x8"), size, eicar);
    }

    const string EicarSignature = "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!";

    static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++)
            c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    static readonly Dictionary<string, string> mimeTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".txt"] = "text/plain", [".htm"] = "text/html", [".html"] = "text/html", [".csv"] = "text/csv",
        [".xml"] = "application/xml", [".json"] = "application/json", [".pdf"] = "application/pdf",
        [".zip"] = "application/zip", [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif", [".doc"] = "application/msword", [".xls"] = "application/vnd.ms-excel",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        [".pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
    };

    public static string Mime(string name) =>
        mimeTypes.TryGetValue(System.IO.Path.GetExtension(name ?? ""), out var type) ? type : "application/octet-stream";

    public static string Iso(DateTime utc) => utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Dates the client sends as "yyyy-MM-dd": valid to the end of that day (UTC).</summary>
    public static DateTime? ParseDay(string value) =>
        DateTime.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var day)
            ? day.AddDays(1) : null;
}
