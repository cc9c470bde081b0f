// Stand-in for the product's file-sharing server: the remote-disk API that 005's RemoteDiskParser calls (shares,
// folders, files, chunked upload, download, logs?after=, admin share calls) over a real folder tree: every folder
// under <data>/shares is a share, and entries put there by hand show up too.
using System.Text.Json.Nodes;

namespace SelveNor.ServerStandIn;

static class RemoteDiskApi
{
    static Db Db => Store.Db;

    public static Reply Route(Req rq)
    {
        string[] a;
        if (rq.Is("GET", "shares"))
            return Reply.Json(new JsonObject { ["shares"] = new JsonArray(Db.Shares.Values.Where(s => Directory.Exists(ShareDir(s))).Select(s => (JsonNode)ShareJson(s)).ToArray()) });
        if (rq.Is("GET", "shares/*", out a))
            return Reply.Json(new JsonObject { ["share"] = ShareJson(FindShare(a[0])) });
        if (rq.Is("GET", "shares/*/logs", out a))
            return Logs(FindShare(a[0]), rq.Q("after"));
        if (rq.Is("GET", "shares/*/folders/*", out a))
            return Reply.Json(new JsonObject { ["folder"] = FolderJson(Folder(a[0], a[1]), true) });
        if (rq.Is("POST", "shares/*/folders/*", out a))
            return CreateFolder(rq, Folder(a[0], a[1]), Str(rq.Json()["folder"]?["name"]));
        if (rq.Is("PUT", "shares/*/folders/*/rename", out a))
            return Rename(rq, Folder(a[0], a[1]), Str(rq.Json()["new_name"]));
        if (rq.Is("PUT", "shares/*/folders/*/move", out a))
            return Move(rq, Folder(a[0], a[1]), Folder(a[0], Str(rq.Json()["new_parent_folder_id"])));
        if (rq.Is("DELETE", "shares/*/folders/*", out a) || rq.Is("DELETE", "shares/*/folders/*/trash", out a))
            return Delete(rq, Folder(a[0], a[1]));
        if (rq.Is("POST", "shares/*/folders/*/files/upload", out a) || rq.Is("POST", "shares/*/folders/*/files/binary_upload", out a))
            return Upload(rq, Folder(a[0], a[1]));
        if (rq.Is("GET", "shares/*/folders/*/files/*", out a))
            return Reply.Json(new JsonObject { ["file"] = FileJson(File(a[0], a[1], a[2])) });
        if (rq.Is("PUT", "shares/*/folders/*/files/*/rename", out a))
            return Rename(rq, File(a[0], a[1], a[2]), Str(rq.Json()["new_name"]));
        if (rq.Is("PUT", "shares/*/folders/*/files/*/move", out a))
            return Move(rq, File(a[0], a[1], a[2]), Folder(a[0], Str(rq.Json()["new_parent_folder_id"])));
        if (rq.Is("DELETE", "shares/*/folders/*/files/*", out a) || rq.Is("DELETE", "shares/*/folders/*/files/*/trash", out a))
            return Delete(rq, File(a[0], a[1], a[2]));
        if (rq.Is("GET", "shares/*/folders/*/files/*/download/*", out a))
        {
            var file = File(a[0], a[1], a[2]);
            Log(rq, "Downloaded", file, null);
            return Reply.File(FullPath(file), Name(file), Store.Mime(file.Path));
        }
        if (rq.Seg.Length > 1 && rq.Seg[0] == "admin" && rq.Seg[1] == "shares")
            return Admin(rq);
        return null;
    }

    static string Str(JsonNode node) => node?.ToString();

    // ---- shares and nodes ----

    static string ShareDir(Share s) => Path.Combine(Store.Dir("shares"), s.Dir);

    static string FullPath(Node n) => n.Path.Length == 0 ? ShareDir(Db.Shares[n.ShareId]) : Path.Combine(ShareDir(Db.Shares[n.ShareId]), n.Path);

    static string Name(Node n) => n.Path.Length == 0 ? Db.Shares[n.ShareId].Name : Path.GetFileName(n.Path);

    static string ParentPath(string path) => path.Length == 0 ? null : path.Contains('/') ? path[..path.LastIndexOf('/')] : "";

    static string ChildPath(Node folder, string name) => folder.Path.Length == 0 ? name : folder.Path + "/" + name;

    static Node Find(string shareId, string path, bool isDir) =>
        Db.Nodes.Values.FirstOrDefault(n => n.ShareId == shareId && n.Path == path && n.IsDir == isDir);

    static Node Parent(Node n) => n.Path.Length == 0 ? null : Find(n.ShareId, ParentPath(n.Path), true);

    /// <summary>Every folder under &lt;data&gt;/shares is a share; shares whose folder is gone are dropped.</summary>
    public static void ScanShares()
    {
        foreach (var dir in Directory.GetDirectories(Store.Dir("shares")).Select(Path.GetFileName))
            if (!Db.Shares.Values.Any(s => s.Dir == dir))
                AddShare(dir, null, null);
        foreach (var gone in Db.Shares.Values.Where(s => !Directory.Exists(ShareDir(s))).ToList())
            DropShare(gone);
    }

    static Share AddShare(string name, int? revisions, int? quota)
    {
        var share = new Share { Id = Store.NewId(), Name = name, Dir = name, Revisions = revisions, Quota = quota, CreatedAt = DateTime.UtcNow };
        Db.Shares[share.Id] = share;
        Directory.CreateDirectory(ShareDir(share));
        share.RootId = NewNode(share.Id, "", true).Id;
        return share;
    }

    static void DropShare(Share share)
    {
        foreach (var n in Db.Nodes.Values.Where(n => n.ShareId == share.Id).ToList())
            Db.Nodes.Remove(n.Id);
        Db.Shares.Remove(share.Id);
    }

    static Node NewNode(string shareId, string path, bool isDir)
    {
        var node = new Node { Id = Store.NewId(), ShareId = shareId, Path = path, IsDir = isDir, CreatedAt = DateTime.UtcNow };
        Db.Nodes[node.Id] = node;
        Store.Dirty = true;
        return node;
    }

    static Share FindShare(string id) =>
        Db.Shares.TryGetValue(id, out var share) && Directory.Exists(ShareDir(share)) ? share : throw new HttpError(404, "No such share: " + id, "ResourceNotFound");

    static Node Folder(string shareId, string id)
    {
        FindShare(shareId);
        if (id != null && Db.Nodes.TryGetValue(id, out var n) && n.ShareId == shareId && n.IsDir && Directory.Exists(FullPath(n)))
            return n;
        throw new HttpError(404, "No such folder: " + id, "ResourceNotFound");
    }

    static Node File(string shareId, string folderId, string id)
    {
        var folder = Folder(shareId, folderId);
        if (Db.Nodes.TryGetValue(id, out var n) && n.ShareId == shareId && !n.IsDir && ParentPath(n.Path) == folder.Path && System.IO.File.Exists(FullPath(n)))
            return n;
        throw new HttpError(404, "No such file: " + id, "ResourceNotFound");
    }

    /// <summary>The folder's entries on disk, each with its id; entries that appeared by hand get one (logged "Added"),
    /// and ids of entries that vanished are forgotten.</summary>
    static List<Node> Scan(Node folder)
    {
        var children = new List<Node>();
        foreach (var entry in new DirectoryInfo(FullPath(folder)).EnumerateFileSystemInfos())
        {
            var path = ChildPath(folder, entry.Name);
            var node = Find(folder.ShareId, path, entry is DirectoryInfo);
            if (node == null)
            {
                node = NewNode(folder.ShareId, path, entry is DirectoryInfo);
                node.CreatedAt = entry.CreationTimeUtc;
                AddLog(null, "Added", node, null);
            }
            children.Add(node);
        }
        foreach (var gone in Db.Nodes.Values.Where(n => n.ShareId == folder.ShareId && ParentPath(n.Path) == folder.Path && !children.Contains(n)).ToList())
            Forget(gone);
        return children;
    }

    static void Forget(Node node)
    {
        foreach (var n in Db.Nodes.Values.Where(n => n.ShareId == node.ShareId && (n == node || n.Path.StartsWith(node.Path + "/", StringComparison.Ordinal))).ToList())
            Db.Nodes.Remove(n.Id);
        Store.Dirty = true;
    }

    // ---- JSON shapes read by RemoteDiskParser ----

    static JsonObject ShareJson(Share s)
    {
        var root = Db.Nodes[s.RootId];
        var rootJson = FolderJson(root, false);
        // FileShareInfo.RootFolder is the client's RemoteFolderInfo, whose Id is read from its Moniker.
        rootJson["moniker"] = new JsonObject { ["id"] = root.Id, ["name"] = s.Name };
        return new JsonObject
        {
            ["id"] = s.Id, ["name"] = s.Name, ["access"] = "write", ["revisions"] = s.Revisions, ["quota"] = s.Quota,
            ["created_at"] = Store.Iso(s.CreatedAt), ["updated_at"] = Store.Iso(Directory.GetLastWriteTimeUtc(ShareDir(s))), ["root_folder"] = rootJson,
        };
    }

    static JsonObject FolderJson(Node folder, bool withChildren)
    {
        var json = new JsonObject
        {
            ["id"] = folder.Id, ["name"] = Name(folder), ["deleted"] = false, ["share_id"] = folder.ShareId, ["parent_folder_id"] = Parent(folder)?.Id,
            ["created_at"] = Store.Iso(folder.CreatedAt), ["updated_at"] = Store.Iso(Directory.GetLastWriteTimeUtc(FullPath(folder))),
        };
        if (withChildren)
        {
            var children = Scan(folder);
            json["folders"] = new JsonArray(children.Where(n => n.IsDir).Select(n => (JsonNode)FolderJson(n, false)).ToArray());
            json["files"] = new JsonArray(children.Where(n => !n.IsDir).Select(n => (JsonNode)FileJson(n)).ToArray());
        }
        return json;
    }

    /// <summary>checksum is the SHA-256 hex that 005 computes for local files (FtaUtils.GetCRCAsync); hashes are
    /// recomputed when the file's size or time changes.</summary>
    static JsonObject FileJson(Node file)
    {
        var info = new FileInfo(FullPath(file));
        if (file.Sha256 == null || file.Stamp != info.LastWriteTimeUtc || file.Size != info.Length)
        {
            var hash = Store.Hash(info.FullName);
            (file.Sha256, file.Crc32, file.Size, file.Infected, file.Stamp) = (hash.Sha256, hash.Crc32, hash.Size, hash.Eicar, info.LastWriteTimeUtc);
            Store.Dirty = true;
        }
        return new JsonObject
        {
            ["id"] = file.Id, ["folder_id"] = Parent(file)?.Id, ["name"] = Name(file), ["size"] = file.Size, ["content_type"] = Store.Mime(file.Path),
            ["checksum"] = file.Sha256, ["crc32"] = file.Crc32, ["av_scanned"] = true, ["av_infected"] = file.Infected, ["deleted"] = false,
            ["created_at"] = Store.Iso(file.CreatedAt), ["updated_at"] = Store.Iso(info.LastWriteTimeUtc),
        };
    }

    static Reply NodeReply(Node n) => Reply.Json(n.IsDir ? new JsonObject { ["folder"] = FolderJson(n, false) } : new JsonObject { ["file"] = FileJson(n) });

    // ---- changes ----

    static string ValidName(string name) =>
        string.IsNullOrWhiteSpace(name) || name is "." or ".." || name.IndexOfAny(['/', '\\', '\0']) >= 0
            ? throw new HttpError(422, "Not a valid name: " + name) : name;

    static Reply CreateFolder(Req rq, Node parent, string name)
    {
        var path = ChildPath(parent, ValidName(name));
        if (System.IO.File.Exists(FullPath(parent) + "/" + name))
            throw new HttpError(422, "A file named " + name + " already exists");
        // Creating a folder that exists answers with that folder.
        var node = Find(parent.ShareId, path, true);
        if (node == null || !Directory.Exists(FullPath(node)))
        {
            node ??= NewNode(parent.ShareId, path, true);
            Directory.CreateDirectory(FullPath(node));
            Log(rq, "Created", node, null);
        }
        return NodeReply(node);
    }

    static Reply Rename(Req rq, Node node, string newName)
    {
        var old = Name(node);
        if (node.Path.Length == 0)
            throw new HttpError(422, "The root folder of a share cannot be renamed");
        Relocate(node, ChildPath(Parent(node), ValidName(newName)));
        Log(rq, "Renamed", node, old);
        return NodeReply(node);
    }

    static Reply Move(Req rq, Node node, Node target)
    {
        if (node.Path.Length == 0 || (node.IsDir && (target.Path == node.Path || target.Path.StartsWith(node.Path + "/", StringComparison.Ordinal))))
            throw new HttpError(422, "A folder cannot be moved into itself");
        Relocate(node, ChildPath(target, Name(node)));
        Log(rq, "Moved", node, target.Id);
        return NodeReply(node);
    }

    static void Relocate(Node node, string newPath)
    {
        var from = FullPath(node);
        var to = Path.Combine(ShareDir(Db.Shares[node.ShareId]), newPath);
        if (to == from)
            return;
        if (System.IO.File.Exists(to) || Directory.Exists(to))
            throw new HttpError(422, Path.GetFileName(newPath) + " already exists there");
        if (node.IsDir)
            Directory.Move(from, to);
        else
            System.IO.File.Move(from, to);
        var old = node.Path;
        foreach (var n in Db.Nodes.Values.Where(n => n.ShareId == node.ShareId && n.Path.StartsWith(old + "/", StringComparison.Ordinal)))
            n.Path = newPath + n.Path[old.Length..];
        node.Path = newPath;
    }

    /// <summary>DELETE moves the entry to &lt;data&gt;/trash; DELETE .../trash destroys it.</summary>
    static Reply Delete(Req rq, Node node)
    {
        if (node.Path.Length == 0)
            throw new HttpError(422, "The root folder of a share cannot be deleted");
        var destroy = rq.Seg[^1] == "trash";
        var path = FullPath(node);
        Log(rq, destroy ? "Destroyed" : "Deleted", node, null);
        if (destroy)
        {
            if (node.IsDir)
                Directory.Delete(path, true);
            else
                System.IO.File.Delete(path);
        }
        else if (node.IsDir)
            Directory.Move(path, Path.Combine(Store.Dir("trash"), node.Id + "-" + Name(node)));
        else
            System.IO.File.Move(path, Path.Combine(Store.Dir("trash"), node.Id + "-" + Name(node)));
        Forget(node);
        return Reply.Json(new JsonObject { [node.IsDir ? "folder" : "file"] = new JsonObject { ["id"] = node.Id, ["deleted"] = true } });
    }

    /// <summary>Chunked upload into a folder (?name=&amp;chunk=&amp;chunks=); a file of that name gets the new content under its id.</summary>
    static Reply Upload(Req rq, Node folder)
    {
        var name = ValidName(rq.Q("name"));
        int.TryParse(rq.Q("chunks"), out var chunks);
        int.TryParse(rq.Q("chunk"), out var chunk);
        var source = rq.BodyFile ?? Path.Combine(Store.Dir("tmp"), Store.NewId());
        if (!System.IO.File.Exists(source))
            System.IO.File.WriteAllBytes(source, []);
        var whole = chunks <= 1 ? source
            : Store.AddChunk("disk\n" + folder.Id + "\n" + name, rq.User.Email, name, name, chunks, chunk, source, out _);
        if (whole == null)
            return Reply.Json(new JsonObject { ["chunk"] = new JsonObject { ["name"] = name, ["chunk"] = chunk, ["chunks"] = chunks } });
        var path = ChildPath(folder, name);
        if (Directory.Exists(FullPath(folder) + "/" + name))
            throw new HttpError(422, "A folder named " + name + " already exists");
        var node = Find(folder.ShareId, path, false);
        bool update = node != null && System.IO.File.Exists(FullPath(node));
        node ??= NewNode(folder.ShareId, path, false);
        System.IO.File.Move(whole, FullPath(node), true);
        node.Sha256 = null;
        Log(rq, update ? "Updated" : "Uploaded", node, null);
        return Reply.Json(new JsonObject { ["file"] = FileJson(node) });
    }

    // ---- logs ----

    static void Log(Req rq, string action, Node node, string item2) => AddLog(rq.User.Email, action, node, item2);

    static void AddLog(string user, string action, Node node, string item2)
    {
        Db.Logs.Add(new LogEntry
        {
            Id = Db.NextLogId++, Action = action, Type = node.IsDir ? "Folder" : "File", Item = Name(node), Item2 = item2, UserId = user,
            ShareId = node.ShareId, FolderId = node.IsDir ? node.Id : Parent(node)?.Id, FileId = node.IsDir ? null : node.Id, CreatedAt = DateTime.UtcNow,
        });
        Store.Dirty = true;
    }

    /// <summary>after= the last log id seen, or a day as yyyyMMdd (the client's first call asks from yesterday).</summary>
    static Reply Logs(Share share, string after)
    {
        Func<LogEntry, bool> filter = DateTime.TryParseExact(after, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var day) ? e => e.CreatedAt >= day
            : long.TryParse(after, out var id) ? e => e.Id > id
            : after == null ? _ => true : throw new HttpError(422, "after must be a log id or yyyyMMdd");
        return Reply.Json(new JsonObject
        {
            ["logs"] = new JsonArray(Db.Logs.Where(e => e.ShareId == share.Id).Where(filter).Select(e => (JsonNode)new JsonObject
            {
                ["id"] = e.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), ["action"] = e.Action, ["log_type"] = e.Type,
                ["item"] = e.Item, ["item2"] = e.Item2, ["user_id"] = e.UserId, ["share_id"] = e.ShareId, ["folder_id"] = e.FolderId,
                ["file_id"] = e.FileId, ["created_at"] = Store.Iso(e.CreatedAt),
            }).ToArray())
        });
    }

    // ---- admin share calls (users marked admin) ----

    static Reply Admin(Req rq)
    {
        if (!rq.User.Admin)
            throw new HttpError(403, "Administrators only");
        string[] a;
        if (rq.Is("GET", "admin/shares"))
            return Reply.Json(new JsonObject { ["shares"] = new JsonArray(Db.Shares.Values.Select(s => (JsonNode)ShareJson(s)).ToArray()) });
        if (rq.Is("POST", "admin/shares"))
        {
            var body = rq.Json()["share"] ?? throw new HttpError(422, "share is missing");
            var name = ValidName(Str(body["name"]));
            if (Db.Shares.Values.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) || Directory.Exists(Path.Combine(Store.Dir("shares"), name)))
                throw new HttpError(422, "A share named " + name + " already exists");
            int? Number(string field) => int.TryParse(Str(body[field]), out var v) ? v : null;
            return Reply.Json(new JsonObject { ["share"] = ShareJson(AddShare(name, Number("revisions"), Number("quota"))) });
        }
        if (rq.Is("DELETE", "admin/shares/*", out a))
        {
            var share = FindShare(a[0]);
            Directory.Delete(ShareDir(share), true);
            DropShare(share);
            return Reply.Json(new JsonObject { ["share"] = new JsonObject { ["id"] = share.Id, ["deleted"] = true } });
        }
        if (rq.Is("POST", "admin/shares/*/accesses/groups", out a))
        {
            var share = FindShare(a[0]);
            var group = rq.Json()["group"] ?? throw new HttpError(422, "group is missing");
            share.Accesses.Add($"group {Str(group["id"])}: {Str(group["access"])}, view_log={Str(group["view_log"])}");
            return Reply.Json(new JsonObject { ["share"] = ShareJson(share) });
        }
        if (rq.Is("POST", "admin/shares/*/add_access", out a))
        {
            var share = FindShare(a[0]);
            foreach (var access in rq.Json()["accesses"] as JsonArray ?? [])
                share.Accesses.Add($"{(access?["group"] != null ? "group " + Str(access["group"]) : "user " + Str(access?["user"]))}: write={Str(access?["write"])}, view_log={Str(access?["view_log"])}");
            return Reply.Json(new JsonObject { ["share"] = ShareJson(share) });
        }
        return null;
    }
}
