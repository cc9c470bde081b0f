/*
 * Wraps an HTTP file-share API: share, folder and file lookups, moves, renames, deletes, chunked
 * uploads, downloads, log reads, and admin share creation and purging. Every request runs through
 * ExecuteWithRetriesAsync, which repeats an attempt while IsRetriableException accepts the failure
 * and the retry budget allows. Replies are JSON with the payload under one named root property;
 * DeserializeJson binds that property through JsonWrapper, the CCR contract resolver and
 * CustomBoolReader, and the nested Json classes turn it into the public info types through their
 * Serialize methods. SetConnectionConfig must run before any request, since the base URI, share
 * path and API key all come from it.
 */
using SelveNor.FileSystem;
using SelveNor.Fta;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SelveNor.Fta
{
    /// <summary>
    /// Remote disk API client with additional helper methods
    /// </summary>
    public class RemoteDiskParser : IRemoteDiskAPI
    {
        /// <summary>
        /// Use for unit testing only
        /// </summary>
        [DependencyInjection]
        internal HttpClientCache HttpClientCache { get => cache = cache ?? HttpClientCache.Instance; set => cache = value; }

        /// <summary>
        /// Read at the start of each attempt in ExecuteWithRetriesAsync, so a retry uses whatever
        /// client the cache holds at that time.
        /// </summary>
        HttpClient HttpClient => HttpClientCache.HttpClient;
        HttpClientCache cache;
        /// <summary>
        /// Null until SetConnectionConfig runs; BaseUri, ShareId and UploadAsync dereference it, so
        /// calling them earlier throws NullReferenceException.
        /// </summary>
        RemoteDiskConnectionInfo connInfo;
        /// <summary>
        /// Either null or "shares/{id}/"; the trailing slash separates the id from the path that
        /// GetRequestUriWithShare appends by string concatenation.
        /// </summary>
        string _sharePath;

        public void SetConnectionConfig(RemoteDiskConnectionInfo connectionInfo)
        {
            connInfo = connectionInfo;

            var remoteDiskInfo = connectionInfo.RemoteDiskInfo;

            // The key is stored on the current cache, not on this object.
            HttpClientCache.ApiKey = remoteDiskInfo.ApiKey;
            var shareId = remoteDiskInfo.ShareId;

            // Example: share id "abc" gives "shares/abc/"; a null or empty id leaves the path
            // null, and share-scoped calls then fail in VerifySharePath.
            _sharePath = string.IsNullOrEmpty(shareId) ? null : ("shares/" + shareId + "/");

        }

        Uri BaseUri { get => connInfo.RemoteDiskInfo.BaseUri; }

        public string ShareId { get => connInfo.RemoteDiskInfo.ShareId; }
        /// <summary>
        /// Resolves the share path against BaseUri, so the text names both the server and the
        /// share.
        /// </summary>
        public string ConnectionHashInfo { get => new Uri(BaseUri, _sharePath).ToString(); }

        /// <summary>
        /// Used by CreateShareAsync; PurgeSharesAsync and DeleteShareAsync declare the same prefix
        /// locally.
        /// </summary>
        const string AdminSharesApiUrlPrefix = "admin/shares";

        public RemoteDiskParser()
        {
        }

        /// <summary>
        /// Used to merge relative paths with Base URL for HTTP requests
        /// </summary>
        Uri GetRequestUri(string relativeUri) => new Uri(BaseUri, new Uri(relativeUri, UriKind.Relative));

        /// <summary>
        /// Guards every share-scoped URI and throws before any HTTP call when no share id was
        /// configured.
        /// </summary>
        [ExcludeFromCodeCoverage]
        private void VerifySharePath()
        {
            if (string.IsNullOrEmpty(_sharePath))
                throw new InvalidOperationException("Specify Share");
        }

        /// <summary>
        /// Used to merge relative paths with Base URL for HTTP requests
        /// </summary>
        Uri GetRequestUriWithShare(FormattableString relativeUri)
        {
            VerifySharePath();
            // Example: "shares/abc/" plus "folders/f1" gives "shares/abc/folders/f1".
            // GetRequestUri then resolves this against BaseUri by standard relative-URI rules, so
            // a base without a trailing slash loses its last segment.
            var fullUri = _sharePath + Utils.FormatInvariant(relativeUri);
            return GetRequestUri(fullUri);
        }

        public async Task<FileShareInfo[]> GetShareInfoAsync()
        {
            // Not share-scoped: the list is fetched from "shares" at the base URI and read from
            // the "shares" root property.
            var json = await GetStringAsync(GetRequestUri("shares")).ConfigureAwait(false);
            return DeserializeJson<FileShareInfo[]>(json, "shares");
        }

        public async Task<RemoteFolderInfo> GetRootFolderInfoAsync()
        {
            // Reads the share itself at its share path through GetRequestUri directly, without
            // going through VerifySharePath.
            var share = DeserializeJson<RemoteShareInfoJson>(
                await GetStringAsync(GetRequestUri(_sharePath)).ConfigureAwait(false),
                "share");
            var rootFolderInfo = share?.root_folder;
            if (rootFolderInfo != null && !string.IsNullOrEmpty(rootFolderInfo.id))
            {
                // A root folder that lacks its files or folders array is treated as a summary, and
                // the full listing is fetched by id. A null result keeps the summary.
                if (rootFolderInfo.files == null || rootFolderInfo.folders == null)
                {
                    // we don't have the details, retrieve the data from server and replace with the new instance
                    rootFolderInfo = await GetFolderInfoJsonAsync(rootFolderInfo.id).ConfigureAwait(false) 
                        ?? rootFolderInfo;
                }
            }
            // otherwise just return the incomplete data
            return rootFolderInfo?.Serialize();
        }

        [ExcludeFromCodeCoverage]
        static void ValidateFolderId(string folderId) => ValidateFolderId(folderId, "folderId");
        [ExcludeFromCodeCoverage]
        static void ValidateFolderId(string folderId, string nameOfField)
        {
            // Null and empty are both rejected with ArgumentNullException carrying the given field
            // name.
            if (string.IsNullOrEmpty(folderId))
                throw new ArgumentNullException(nameOfField);
        }

        public async Task<RemoteFolderInfo> GetFolderInfoAsync(string folderId)
        {
            ValidateFolderId(folderId);
            // A reply without a usable folder root deserializes to null, which is returned instead
            // of an exception.
            return (await GetFolderInfoJsonAsync(folderId).ConfigureAwait(false))?.Serialize();
        }

        async Task<RemoteFolderInfoJson> GetFolderInfoJsonAsync(string folderId)
        {
            // Share-scoped: throws InvalidOperationException when no share is configured.
            var uri = GetRequestUriWithShare($"folders/{folderId}");
            var json = await GetStringAsync(uri).ConfigureAwait(false);
            return DeserializeJson<RemoteFolderInfoJson>(json, "folder");
        }

        /// <summary>
        /// Fetches a specific file's data from the server
        /// </summary>
        public async Task<RemoteFileInfo> GetFileInfoAsync(string folderId, string fileId)
        {
            // Checks both ids; a bad folder id is reported as "folderId" and a bad file id as
            // "fileId".
            ValidateNotNull(folderId, fileId);

            var uri = GetRequestUriWithShare($"folders/{folderId}/files/{fileId}");
            var json = await GetStringAsync(uri).ConfigureAwait(false);
            // The file may sit under "file" or "share/file" in the reply; see
            // rootPropertyCandidates.
            return DeserializeJson<RemoteFileInfoJson>(json, "file")?.Serialize();
        }

        /// <summary>
        /// Moves a file to another folder on the server
        /// </summary>
        public Task MoveFileAsync(string folderId, string fileId, string newFolderId)
        {
            ValidateNotNull(folderId, fileId);
            ValidateFolderId(newFolderId, "newFolderId");

            var uri = GetRequestUriWithShare($"folders/{folderId}/files/{fileId}/move");
            // Sent as a PUT body naming the new parent; the response text is read by SendJsonAsync
            // but not used here.
            var payload = new NewParentFolderIdPayload { new_parent_folder_id = newFolderId };

            return SendJsonAsync(payload, uri, SendJsonMethod.Put);
        }

        /// <summary>
        /// Moved a folder to another folder on the server
        /// </summary>
        public Task MoveFolderAsync(string folderId, string newFolderId)
        {
            ValidateFolderId(folderId);
            ValidateFolderId(newFolderId, "newFolderId");

            // Same move pattern as MoveFileAsync, addressed at the folder itself.
            var uri = GetRequestUriWithShare($"folders/{folderId}/move");
            var payload = new NewParentFolderIdPayload
            {
                new_parent_folder_id = newFolderId
            };
            return SendJsonAsync(payload, uri, SendJsonMethod.Put);
        }

        /// <summary>
        /// Starting retry budget. When it is zero or negative, IsRetriableException fills in a
        /// default for HTTP errors it accepts.
        /// </summary>
        public int AutoRetryOnRemoteExceptions { get; set; }

        /// <summary>
        /// Fixed pause between attempts; zero or negative means no pause.
        /// </summary>
        public TimeSpan AutoRetrySleep { get; set; }

        static bool IsRetriableException(Exception ex, ref int retryCount)
        {
            // Timeouts and cancellations are retriable but never set a budget, so with a zero
            // budget they are rethrown on the first failure.
            if (ex is TaskCanceledException || ex is TimeoutException)
                return true;

            if (ex is HttpRequestException httpEx)
            {
                // A missing status code is treated as 500.
                var statusCode = httpEx.StatusCode ?? HttpStatusCode.InternalServerError;
                switch (statusCode)
                {
                    // These statuses stop retrying immediately.
                    case HttpStatusCode.BadRequest:
                    case HttpStatusCode.Unauthorized:
                    case HttpStatusCode.UnprocessableEntity:
                    case HttpStatusCode.TooManyRequests:
                    case HttpStatusCode.RequestHeaderFieldsTooLarge:
                        return false;
                    default:
                        const int MinRetries500 = 5, MinRetries400 = 3;
                        // Example: a 503, or a missing status mapped to 500, is at least 400 and
                        // gets 3. Only codes below 400 get 5.
                        var retryCountByReqType = ((int)statusCode >= 400) ? MinRetries400 : MinRetries500;
                        // Only fills an empty budget; a positive configured count is kept as it
                        // is.
                        if (retryCount <= 0)
                            retryCount = retryCountByReqType;
                        return true;
                }
            }

            // Walks the inner-exception chain so wrapped HTTP errors, such as the one
            // DownloadFileAsync wraps, are judged by their cause. The self-reference check keeps
            // the recursion from looping.
            var inner = ex?.InnerException;
            if (inner == null || ReferenceEquals(inner, ex))
                return false;

            return IsRetriableException(inner, ref retryCount);
        }

        Task ExecuteWithRetriesAsync(Func<HttpClient, Task> execute)
        {
            // Adapts a result-less action to the generic loop by returning null.
            return ExecuteWithRetriesAsync<object>(async client =>
            {
                await execute(client).ConfigureAwait(false);
                return null;
            });
        }

        async Task<T> ExecuteWithRetriesAsync<T>(Func<HttpClient, Task<T>> execute)
        {
            // Copied into a local so IsRetriableException can fill it for this call only, without
            // changing the property.
            var retryCount = AutoRetryOnRemoteExceptions;
            for (int retryIdx = 0; ; retryIdx++)
            {
                try
                {
                    return await execute(HttpClient).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // IsRetriableException runs first, so a budget it has just set is already
                    // counted. Example with budget 0 and repeated 503 replies: the first failure
                    // sets the budget to 3, retries happen at retryIdx 0, 1 and 2, and the fourth
                    // failure (retryIdx 3) is rethrown. A budget of 20 is capped at 10, which
                    // allows 11 attempts.
                    if (!IsRetriableException(ex, ref retryCount) || retryIdx >= Math.Min(10, retryCount))
                        throw;

                    // Traces only the failures that are retried; the final failure is rethrown
                    // without a trace.
                    Utils.Trace(ex);

                    if (AutoRetrySleep > TimeSpan.Zero)
                        await Task.Delay(AutoRetrySleep).ConfigureAwait(false);
                }
            }
        }


        Task ExecuteDeleteWithRetriesAsync(Uri uri)
        {

            return ExecuteWithRetriesAsync(async client =>
            {
                var response = await client.DeleteAsync(uri)
                .ConfigureAwait(false);

                // A 404 counts as success, so deleting an item that is already gone completes
                // normally. This includes an item removed by an earlier attempt in the same retry
                // loop.
                if (response.StatusCode != HttpStatusCode.NotFound)
                {
                    response.EnsureSuccessStatusCode();
                }
            });
        }

        Task ExecuteDeleteOnShareAsync(FormattableString url)
        {
            // The share check runs when the call is made, so a missing share throws before any
            // task starts.
            var uri = GetRequestUriWithShare(url);
            return ExecuteDeleteWithRetriesAsync(uri);
        }

        /// <summary>
        /// Deletes a single folder
        /// </summary>
        public Task DeleteFolderAsync(string folderId, bool unrecoverable)
        {
            if (string.IsNullOrEmpty(folderId))
                throw new ArgumentNullException(nameof(folderId));

            // When unrecoverable is true, "/trash" is appended: folder "f1" gives
            // "folders/f1/trash", otherwise "folders/f1".
            return ExecuteDeleteOnShareAsync($"folders/{folderId}{(unrecoverable ? "/trash" : "")}");
        }

        /// <summary>
        /// Deletes a single file
        /// </summary>
        public Task DeleteFileAsync(string folderId, string fileId, bool unrecoverable)
        {
            if (string.IsNullOrEmpty(folderId))
                throw new ArgumentNullException(nameof(folderId));
            if (string.IsNullOrEmpty(fileId))
                throw new ArgumentNullException(nameof(fileId));

            // Same suffix rule as DeleteFolderAsync, applied to the file path.
            return ExecuteDeleteOnShareAsync($"folders/{folderId}/files/{fileId}{(unrecoverable ? "/trash" : "")}");
        }

        /// <summary>
        /// Rejects null or empty ids, folder first, then file.
        /// </summary>
        static void ValidateNotNull(string folderId, string fileId)
        {
            ValidateFolderId(folderId);
            if (string.IsNullOrEmpty(fileId))
                throw new ArgumentNullException(nameof(fileId));
        }

        public Task DownloadFileAsync(string folderId, string fileId, string fileName, Func<Stream, Task> saveFileAction)
        {
            ValidateNotNull(folderId, fileId);
            // If a retriable failure happens after saving has begun, saveFileAction can run again
            // with a fresh response stream. Callers must therefore tolerate more than one call.
            return ExecuteWithRetriesAsync(async client =>
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body streams
                // to saveFileAction instead of being buffered first. The file name is escaped as a
                // single path segment, and null becomes empty.
                var response = await client.GetAsync(
                    GetRequestUriWithShare($"folders/{folderId}/files/{fileId}/download/{Uri.EscapeDataString(fileName ?? "")}"),
                    HttpCompletionOption.ResponseHeadersRead)
                .ConfigureAwait(false);
                try
                {
                    response.EnsureSuccessStatusCode();
                }
                catch (Exception ex)
                {
                    // The error body is read into the message, and the original
                    // HttpRequestException stays as the inner exception. IsRetriableException
                    // therefore still judges the failure by its status code.
                    var errorStr = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    throw new InvalidOperationException($"Download error {response.StatusCode}: {errorStr}", ex);
                }

                // The stream is disposed after saveFileAction's task completes, so the action must
                // finish reading before then.
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    await saveFileAction(stream).ConfigureAwait(false);
                }
            });
        }

        public Task RenameFolderAsync(string folderId, string newName)
        {
            ValidateFolderId(folderId);
            // newName is not checked here; it goes into the payload as given.
            return ExecuteRenameAsync($"folders/{folderId}/rename", newName);
        }

        public Task RenameFileAsync(string folderId, string fileId, string newName)
        {
            ValidateNotNull(folderId, fileId);
            return ExecuteRenameAsync($"folders/{folderId}/files/{fileId}/rename", newName);
        }

        Task ExecuteRenameAsync(FormattableString uriFormat, string newName)
        {
            var payload = new RenamePayload { new_name = newName };
            // Serialized once; each attempt wraps the same text in new content.
            var jsonPayload = SerializeJson(payload);

            return ExecuteWithRetriesAsync(async httpClient =>
            {
                var uri = GetRequestUriWithShare(uriFormat);
                // New content is built on every attempt, so each retry sends its own content
                // object.
                var content = new StringContent(jsonPayload);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                var response = await httpClient.PutAsync(uri, content).ConfigureAwait(false);
                // A non-empty error body becomes an InvalidOperationException with the numeric
                // status and the body. It has no inner exception, so IsRetriableException rejects
                // it and the loop stops. An empty body falls through to EnsureSuccessStatusCode,
                // whose exception can be retried.
                if (!response.IsSuccessStatusCode && response.Content != null)
                {
                    // Try to read error message
                    var errorInfo = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(errorInfo))
                        throw new InvalidOperationException($"HTTP {(int)response.StatusCode}: {errorInfo}");
                }
                response.EnsureSuccessStatusCode();
            });
        }

        public Task<string> CreateShareAsync(string name, int revisions = 5, int? quota = null)
        {
            // The payload is built before the local function runs. revisions defaults to 5 and
            // quota to null.
            var payload = new SharePayload { share = new ShareDataPayload { name = name, revisions = revisions, quota = quota } };

            return CreateShareAsync();

            async Task<string> CreateShareAsync()
            {
                var share = DeserializeJson<ShareDataPayload>(
                    await SendJsonAsync(
                        payload,
                        GetRequestUri(AdminSharesApiUrlPrefix),
                        SendJsonMethod.Post)
                    .ConfigureAwait(false),
                    "share");

                // The id is read from the "share" root of the POST reply.
                var shareId = share?.id;

                // A null or empty id is returned as it is, with no access grant.
                if (string.IsNullOrEmpty(shareId))
                    return shareId;

                // API 4.1
                try
                {
                    // Grants the "sysadmins" group write and log access through the newer
                    // endpoint. Any exception from it, including one after retries are used up,
                    // switches to the older endpoint. A failure there propagates even though the
                    // share was already created.
                    await PatchSharePayload41(shareId, "sysadmins").ConfigureAwait(false);
                }
                catch
                {
                    // API 4.0
                    await PatchSharePayload40(shareId, "sysadmins").ConfigureAwait(false);
                }

                return shareId;
            }
        }

        Task PatchSharePayload40(string shareId, string group)
        {
            // Older form: a list of access entries, each naming a group with write and view_log
            // booleans.
            var uri = GetRequestUri("admin/shares/" + shareId + "/add_access");
            var payload = new ShareAccessesPayload40
            {
                accesses = new[] { new ShareAccessPayload40
                {
                    group = group,
                    view_log = true,
                    write = true
                }}
            };

            return SendJsonAsync(payload, uri, SendJsonMethod.Post);
        }

        Task PatchSharePayload41(string shareId, string group)
        {
            // Newer form: one group object with an access level string instead of a write flag.
            var uri = GetRequestUri("admin/shares/" + shareId + "/accesses/groups");
            var payload = new SharedAccessGroup41
            {
                group = new ShareAccessPayload41
                {
                    id = group,
                    access = "write",
                    view_log = true,
                }
            };

            return SendJsonAsync(payload, uri, SendJsonMethod.Post);
        }

        public async Task<RemoteDiskLogEntry[]> GetRemoteDiskLogEntriesAsync(string lastID)
        {
            if (string.IsNullOrEmpty(lastID))
                lastID = string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMdd}", DateTime.Today.AddDays(-1));

            // lastID is placed into the query string unescaped.
            FormattableString url = $"logs?after={lastID}";
            var logs = DeserializeJson<RemoteShareLogJson[]>(
                await GetStringAsync(GetRequestUriWithShare(url)).ConfigureAwait(false),
                "logs");

            // Entries whose Serialize returns null are dropped. A reply without a "logs" root
            // yields null, not an empty array.
            return logs?.Select(log => log.Serialize())
                .Where(entry => entry.HasValue)
                .Select(entry => entry.Value)
                .ToArray();
        }

        Task<string> SendJsonAsync<T>(T payload, Uri uri, SendJsonMethod method)
        {
            // Serialized once, before the retry loop.
            var jsonPayload = SerializeJson(payload);
            return ExecuteWithRetriesAsync<string>(httpClient => SendJsonAsyncAction(httpClient, jsonPayload, uri, method));
        }

        async Task<string> SendJsonAsyncAction(HttpClient httpClient, string jsonPayload, Uri uri, SendJsonMethod method)
        {
            // New content on every attempt, as in ExecuteRenameAsync.
            var content = new StringContent(jsonPayload);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            HttpResponseMessage response;
            switch (method)
            {
                case SendJsonMethod.Post:
                    response = await httpClient.PostAsync(uri, content).ConfigureAwait(false);
                    break;
                case SendJsonMethod.Put:
                    response = await httpClient.PutAsync(uri, content).ConfigureAwait(false);
                    break;
                default:
                    // Only Post and Put are handled.
                    throw new ArgumentOutOfRangeException(nameof(method));
            }

            // A non-success status throws HttpRequestException carrying the status, which
            // IsRetriableException then examines.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        enum SendJsonMethod { Post, Put }

        [ExcludeFromCodeCoverage]
        static void VerifyDisposableShare(string name)
        {
            // Case-insensitive prefix check: "Disposable-test" passes, "test-disposable" fails.
            if (!name.StartsWith("disposable", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("share prefix must start with string disposable");
        }

        /// <summary>
        /// Deletes the share, only works with disposable share
        /// </summary>
        /// <param name="namePrefix">Must start with word disposable</param>
        public async Task<string[]> PurgeSharesAsync(string namePrefix)
        {
            // Runs before any request. Shares are matched below against this same prefix, so only
            // names beginning with "disposable" can be selected.
            VerifyDisposableShare(namePrefix);

            const string ApiUrlPrefix = "admin/shares";
            var share = DeserializeJson<ShareDataPayload[]>(
                await GetStringAsync(GetRequestUri(ApiUrlPrefix)).ConfigureAwait(false),
                "shares");
            // Maps each delete task back to its share id for the result.
            var tasks = new Dictionary<Task, string>();
            if (share != null)
            {
                foreach (var s in share)
                {
                    // Case-insensitive prefix match on the share name.
                    if (s.name.StartsWith(namePrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        // Each delete starts immediately, so all matching deletes run
                        // concurrently.
                        tasks.Add(DeleteShareAsync(s.id), s.id);
                    }
                }

                // Task.WhenAll rethrows a failure from any of the deletes.
                await Task.WhenAll(tasks.Keys)
                    .ConfigureAwait(false);
            }
            // Returns the ids whose delete tasks finished without an exception; when the listing
            // has no shares, the result is an empty array.
            return tasks.Where(k => k.Key.Exception == null)
                .Select(k => k.Value)
                .ToArray();
        }

        public Task DeleteShareAsync(string shareId)
        {
            if (string.IsNullOrEmpty(shareId))
                throw new ArgumentNullException(nameof(shareId));

            const string ApiUrlPrefix = "admin/shares";
            // Admin path, not share-scoped; as with every delete, a 404 counts as success.
            var uri = GetRequestUri(ApiUrlPrefix + "/" + shareId);

            return ExecuteDeleteWithRetriesAsync(uri);
        }

        public async Task<RemoteFolderInfo> CreateFolderAsync(string parentFolderId, string folderName)
        {
            // Body shape: {"folder":{"name":...}}.
            var payload = new CreateFolderPayload { folder = new NamePayload { name = folderName } };

            // Posted to the parent folder's path; the new folder is read from the "folder" root of
            // the reply.
            var json = await SendJsonAsync(
                        payload,
                        GetRequestUriWithShare($"folders/{parentFolderId}"),
                        SendJsonMethod.Post)
                    .ConfigureAwait(false);

            var folderInfo = DeserializeJson<RemoteFolderInfoJson>(json, "folder");

            return folderInfo?.Serialize();
        }

        public Task<RemoteFileInfo> UploadAsync(string folderId, string fileName, Stream data, int chunkNumber, int totalChunks)
        {
            // The whole stream is copied to bytes before the retry loop, so every attempt sends
            // the same data even though the source stream is read only once.
            byte[] dataBytes;
            using (var buffer = new MemoryStream())
            {
                data.CopyTo(buffer);
                dataBytes = buffer.ToArray();
            }

            return ExecuteWithRetriesAsync(async httpClient =>
            {
                using (var request = new HttpRequestMessage())
                {
                    request.Method = HttpMethod.Post;
                    // Leaves the request with no Connection header values.
                    request.Headers.Connection.Clear();
                    request.Headers.ConnectionClose = null;

                    // Chooses the legacy or current upload endpoint from the connection info.
                    var endpoint = connInfo.IsLegacyServer ? "binary_upload" : "upload";
                    // The query repeats the folder id, sends an empty folder_name, and carries the
                    // escaped file name plus the chunk index and chunk total.
                    var uri = GetRequestUriWithShare($"folders/{folderId}/files/{endpoint}?folder_id={Uri.EscapeDataString(folderId)}&folder_name={""}&name={Uri.EscapeDataString(fileName)}&chunk={ chunkNumber}&chunks={ totalChunks}");
                    request.RequestUri = uri;

                    var content = new ByteArrayContent(dataBytes);
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    request.Content = content;
                    var response = await httpClient.PostAsync(uri, content).ConfigureAwait(false);
                    // A non-success status throws HttpRequestException and is retried according to
                    // IsRetriableException.
                    response.EnsureSuccessStatusCode();
                    return DeserializeJson<RemoteFileInfoJson>(
                        await response.Content.ReadAsStringAsync().ConfigureAwait(false),
                        "file")?.Serialize();
                }
            });
        }

        /// <summary>
        /// Yields the requested name first. For "folder" or "file" it then yields the property name
        /// "share/folder" or "share/file"; any other name yields only itself.
        /// </summary>
        static IEnumerable<string> rootPropertyCandidates(string rootPropertyName)
        {
            yield return rootPropertyName;

            // Check for an alternative root property name got some replies
            switch (rootPropertyName)
            {
                case "folder":
                    yield return "share/folder";
                    break;
                case "file":
                    yield return "share/file";
                    break;
            }
        }

        static T DeserializeJson<T>(string json, string rootPropertyName) where T : class
        {
            // The first non-null result wins. For "file", a reply without a "file" property gives
            // null on the first pass, and the "share/file" property is tried next.
            foreach (var rootProp in rootPropertyCandidates(rootPropertyName))
            {
                var ret = DeserializeJsonInternal<T>(json, rootProp);
                if (ret != null)
                    return ret;
            }

            return null;
        }

        static T DeserializeJsonInternal<T>(string json, string rootPropertyName) where T : class
        {
            // Settings are built per call because the resolver holds the root name.
            var settings = new JsonSerializerSettings
            {
                ContractResolver = new CCR(rootPropertyName),
            };

            var cbr = new CustomBoolReader();
            // Under a property named "access", the string "write" (any case) reads as true and any
            // other non-empty string as false.
            cbr.Add("access", "write");
            settings.Converters.Add(cbr);

            // The wrapper's single property is bound to the root name, so only that property of
            // the reply is read into T.
            var array = JsonConvert.DeserializeObject<JsonWrapper<T>>(json, settings);

            // JSON text "null" deserializes to a null wrapper.
            if (array == null)
                return null;

            // Null when the root property is absent.
            return array.JsonRootProperty;
        }

        static string SerializeJson<T>(T value)
        {
            return JsonHelper.SerializeJson(value);
        }

        /// <summary>
        /// Returns info about a specific share
        /// </summary>
        public async Task<FileShareInfo> GetShareInfoAsync(string shareId)
        {
            if (string.IsNullOrEmpty(shareId))
                throw new ArgumentNullException("shareId");

            var json = await GetStringAsync(GetRequestUri("shares/" + shareId)).ConfigureAwait(false);
            // The single share is read from the "share" root.
            return DeserializeJson<FileShareInfo>(json, "share");
        }

        Task<string> GetStringAsync(Uri uri)
        {
            // GetStringAsync throws HttpRequestException on a non-success status, and the retry
            // rules apply to it.
            return ExecuteWithRetriesAsync(client => client.GetStringAsync(uri));
        }

        /// <summary>
        /// Share reply: name and id plus a root folder that may be a summary without children.
        /// </summary>
        class RemoteShareInfoJson : NameIdPayload
        {
            public RemoteFolderInfoJson root_folder { get; set; }
        }

        class RemoteFolderInfoJson
        {
            public string id { get; set; }
            public string name { get; set; }
            public bool deleted { get; set; }
            [ExcludeFromCodeCoverage]
            public string share_id { get; set; }
            public string parent_folder_id { get; set; }
            public DateTime created_at { get; set; }
            public DateTime updated_at { get; set; }
            public RemoteFolderInfoJson[] folders { get; set; }
            public RemoteFileInfoJson[] files { get; set; }

            /// <summary>
            /// Copies only the folder's own fields; Serialize adds the children.
            /// </summary>
            static RemoteFolderInfo SerializeCore(RemoteFolderInfoJson source)
            {
                return new RemoteFolderInfo
                {
                    Moniker = new RemoteMoniker(source.id, source.name),
                    IsDeleted = source.deleted,
                    ParentFolderId = source.parent_folder_id,
                    CreatedAt = source.created_at,
                    UpdatedAt = source.updated_at
                };
            }

            public RemoteFolderInfo Serialize()
            {
                var folderInfo = SerializeCore(this);
                // Recurses through nested folders. Absent arrays stay null rather than becoming
                // empty.
                folderInfo.Folders = folders?.Select(f => f.Serialize()).ToArray();
                folderInfo.Files = files?.Select(f => f.Serialize()).ToArray();
                return folderInfo;
            }
        }

        class RemoteShareLogJson
        {
            public string id { get; set; }
            public string action { get; set; }
            public string log_type { get; set; }
            public string item { get; set; }
            public string item2 { get; set; }
            public string user_id { get; set; }
            public string share_id { get; set; }
            public string folder_id { get; set; }
            public string file_id { get; set; }
            public DateTime created_at { get; set; }

            public RemoteDiskLogEntry? Serialize()
            {
                // Case-insensitive parse. A null action continues as Unknown, while unrecognized
                // non-null text returns null so the caller drops the entry.
                if (!Enum.TryParse(action, true, out RemoteDiskLogAction logAction))
                {
                    logAction = RemoteDiskLogAction.Unknown;
                    if (action != null)
                        return null;
                }

                // Same rule as for action: null gives Unknown, and unrecognized text drops the
                // entry.
                if (!Enum.TryParse(log_type, true, out RemoteDiskLogType logType))
                {
                    logType = RemoteDiskLogType.Unknown;
                    if (log_type != null)
                        return null;
                }

                return new RemoteDiskLogEntry
                {
                    ID = id,
                    Action = logAction,
                    LogType = logType,
                    Item = item,
                    Item2 = item2,
                    UserID = user_id,
                    ShareID = share_id,
                    FileID = file_id,
                    FolderID = folder_id,
                    Created = created_at
                };
            }
        }

        class RemoteFileInfoJson
        {
            public string id { get; set; }
            public string folder_id { get; set; }
            public string name { get; set; }
            public long size { get; set; }
            [ExcludeFromCodeCoverage]
            public string size_to_human { get; set; }
            public string content_type { get; set; }
            public string checksum { get; set; }
            public string crc32 { get; set; }
            public bool av_scanned { get; set; }
            public bool av_infected { get; set; }
            public bool deleted { get; set; }
            public DateTime created_at { get; set; }
            public DateTime updated_at { get; set; }

            /// <summary>
            /// Infected takes priority: av_infected true gives Infected whatever av_scanned says;
            /// otherwise av_scanned gives Clean, and neither flag gives NotScanned.
            /// </summary>
            public RemoteFileInfo Serialize()
            {
                return new RemoteFileInfo
                {
                    Moniker = new RemoteMoniker { Id = id, Name = name },
                    FolderId = folder_id,
                    Size = size,
                    ContentType = content_type,
                    Checksum = checksum,
                    Crc32 = crc32,
                    AvScanned = av_infected ? AvScanStatus.Infected : av_scanned ? AvScanStatus.Clean : AvScanStatus.NotScanned,
                    IsDeleted = deleted,
                    CreatedAt = created_at,
                    UpdatedAt = updated_at
                };
            }
        }

        class RenamePayload
        {
            public string new_name { get; set; }
        }

        class CreateFolderPayload
        {
            public NamePayload folder { get; set; }
        }

        class NamePayload
        {
            public string name { get; set; }
        }

        class NewParentFolderIdPayload
        {
            public string new_parent_folder_id { get; set; }
        }

        class NameIdPayload : NamePayload
        {
            public string id { get; set; }
        }

        /// <summary>
        /// Shared by share creation, share lookup in PurgeSharesAsync and the create reply, which
        /// supplies the id.
        /// </summary>
        class ShareDataPayload : NameIdPayload
        {
            public int? revisions { get; set; }
            public int? quota { get; set; }
        }

        class ShareAccessPayload40
        {
            public string group { get; set; }
            public string user { get; set; }
            public bool write { get; set; }
            public bool view_log { get; set; }
        }

        class ShareAccessesPayload40
        {
            public ShareAccessPayload40[] accesses { get; set; }
        }

        class ShareAccessPayload41
        {
            public string id { get; set; }
            public string access { get; set; }
            public bool view_log { get; set; }
        }

        class SharedAccessUser41
        {
            public ShareAccessPayload41 user { get; set; }
        }

        /// <summary>
        /// Wraps the newer access entry under a "group" property.
        /// </summary>
        class SharedAccessGroup41
        {
            public ShareAccessPayload41 group { get; set; }
        }

        class SharePayload
        {
            public ShareDataPayload share { get; set; }
        }

        /// <summary>
        /// Binds JsonWrapper's JsonRootProperty to the chosen root name, maps multi-word PascalCase
        /// names to underscore-joined names, and renames one FileShareInfo property.
        /// </summary>
        class CCR : DefaultContractResolver
        {
            readonly string rootPropertyName;

            public CCR(string rootPropertyName)
            {
                this.rootPropertyName = rootPropertyName;
            }

            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var properties = base.CreateProperties(type, memberSerialization);
                if (type == typeof(FileShareInfo))
                {
                    // The property that resolves to "Can_Write" reads the JSON "access" value
                    // instead, which CustomBoolReader turns into a bool. First throws
                    // InvalidOperationException if no such property exists.
                    properties.First(p => p.PropertyName == "Can_Write").PropertyName = "access";
                }
                return properties;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                return base.CreateProperty(member, memberSerialization);
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                return base.CreateObjectContract(objectType);
            }

            protected override string ResolvePropertyName(string propertyName)
            {
                // Lets one wrapper type read any root property name.
                if (propertyName == "JsonRootProperty")
                    return rootPropertyName;

                // Example: "ParentFolderId" gives "Parent_Folder_Id". A single word like "Name",
                // or a name with consecutive capitals like "ID", falls through to the default.
                var match = captureNames.Match(propertyName);
                if (match.Success)
                {
                    var captures = match.Groups["w"].Captures;
                    if (captures.Count > 1)
                    {
                        var words = captures.Cast<Capture>().Select(c => c.Value);
                        // A leading "Is" is dropped: "IsDeleted" gives "Deleted".
                        if (captures[0].Value == "Is")
                            words = words.Skip(1);
                        return string.Join("_", words);
                    }
                }

                return base.ResolvePropertyName(propertyName);
            }

            /// <summary>
            /// Each capture is one capital followed by at least one lowercase letter or digit, and
            /// the whole name must consist of such words.
            /// </summary>
            static Regex captureNames = new Regex(@"^(?<w>[A-Z][a-z\d]+)+$", RegexOptions.None);
        }

        /// <summary>
        /// Reads bool properties from JSON booleans, or from strings through a per-property set of
        /// values that count as true.
        /// </summary>
        class CustomBoolReader : JsonConverter
        {
            public void Add(string keyValue, params string[] valuesForTrue)
            {
                trueValues.Add(keyValue, new HashSet<string>(valuesForTrue, StringComparer.OrdinalIgnoreCase));
            }

            public override bool CanWrite => false;

            public override bool CanRead => true;

            public override bool CanConvert(Type objectType) => objectType == typeof(bool);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader == null)
                    throw new ArgumentNullException(nameof(reader));

                // JSON booleans pass through unchanged.
                if (reader.ValueType == typeof(bool))
                    return reader.Value;

                if (reader.ValueType == typeof(string))
                {
                    var path = reader.Path;
                    var lastDot = path.LastIndexOf('.');
                    // The key is the last segment of the reader path: "shares[0].access" gives
                    // "access".
                    var key = lastDot < 0 ? path : path.Substring(lastDot + 1);
                    if (trueValues.TryGetValue(key, out var values))
                    {
                        var value = reader.Value as string;
                        if (!string.IsNullOrEmpty(value))
                            return values.Contains(value);
                    }
                }

                // Unregistered keys, empty strings and other token types keep the existing value.
                return existingValue;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Keyed by property name; each set compares values case-insensitively.
            /// </summary>
            readonly Dictionary<string, HashSet<string>> trueValues = new Dictionary<string, HashSet<string>>();
        }

        /// <summary>
        /// Single-property envelope that CCR binds to the requested root property name.
        /// </summary>
        class JsonWrapper<T>
        {
            public T JsonRootProperty { get; set; }
        }
    }
}
