/*
 * Talks to the server's HTTP API: logs on to get an API key, sends messages and file-drop posts,
 * creates file requests, downloads files, checks which upload chunks the server already has, and
 * reads server capabilities. Most calls go through ExecuteRequestWithLoginAsync, which builds a
 * request through UploaderServices, may attach a tracer, hands the request to a processor delegate
 * (usually ResponseProcessorHelper.ProcessAsync) and, on unauthorized or proxy-auth errors, logs
 * out, saves settings and asks the logon UI before trying again. Responses are read with the
 * content encoder's parser, and GetAndValidate turns a server error list into an exception.
 * Settings are shared through UploaderServices: CheckLogOnAsync writes the API key and base URL,
 * and GetFileDropInfoAsync replaces RequestSettings.
 */
using SelveNor.HttpHelpers;
using SelveNor.Settings;
using SelveNor.Wcf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace SelveNor.Fta
{
	public class Uploader : IDisposable
	{
		/// <summary>
		/// Bundles the services with optional reader and body callbacks so they fit the processor
		/// delegate shape. Because it is a struct, turning helper.ProcessAsync into a delegate
		/// boxes a copy, so every property must be set before that method group is used.
		/// </summary>
		private struct ResponseProcessorHelper
		{
			public UploaderServices Services { get; set; }
			public Action<HttpResponseReader> ConfigureReader { get; set; }
			public Action<TextWriter> WriteRequest { get; set; }

			/// <summary>
			/// When WriteRequest is set, it sets the content type and registers a body writer; with
			/// no writer the request is sent without a body. It then creates a reader bound to the
			/// trace file (null without a tracer), lets ConfigureReader adjust it, for example its
			/// expected status, and reads the response.
			/// </summary>
			public Task<HttpResponseData> ProcessAsync(ExecuteRequestProcessorData data)
			{
				var request = data.Request;
				var writer = WriteRequest;
				if (writer != null)
				{
					request.ContentType = Services.ContentEncoder.RequestContentType;
					request.WithRequestWriter(w => {
						// With a tracer, the body is written through the tracer's writer so the
						// sent text is recorded as well; both paths flush so buffered text reaches
						// the underlying writer before the callback returns.
						if (data.Tracer == null) { writer(w); w.Flush(); return; }
						using (var writeTrace = data.Tracer.GetWriter(w))
						{
							writer(writeTrace);
							writeTrace.Flush();
						}
					});
				}

				var reader = Services.CreateHttpReader(data.Tracer?.TraceFile);
				ConfigureReader?.Invoke(reader);

				return Services.ReadResponseAsync(reader, request);
			}

		}

		/// <summary>
		/// Handed to each processor: the configured request and its tracer, which is null when
		/// tracing is off for that request.
		/// </summary>
		protected struct ExecuteRequestProcessorData
		{
			public IHttpRequestService Request { get; set; }
			public IRequestTracer Tracer { get; set; }
		}

		private readonly UploaderServices _services;
		/// <summary>
		/// The key under which GetFileDropInfoAsync registers the file-drop URL and from which
		/// SendToFileDropAsync reads it when no URI is given.
		/// </summary>
		private const string RelUrl_FileDrop = "/filedrop/api";
		public const string DeleteSessionUrl = "/session/api/logout";

		public HttpResponseReader CreateHttpReader(IRequestTracer requestTracer) => CreateHttpReader(requestTracer?.TraceFile);
		public HttpResponseReader CreateHttpReader(ITraceFile traceFile) => _services.CreateHttpReader(traceFile);

		protected SharedSettings SelectedSettings => Services.SettingsProvider.CurrentSettings;
		internal IContentEncodingService ContentEncoder => _services.ContentEncoder;
		public UploaderServices Services => _services;

		public ISettingsProvider SettingsProvider {
			get => _services.SettingsProvider;
			set => _services.SettingsProvider = value;
		}

		public Uploader(IClassFactory factory) : this(factory, false) { }

		public Uploader(IClassFactory factory, bool noValidator)
		{
			_services = new UploaderServices(factory, noValidator);
		}

		/// <summary>
		/// Does nothing here; subclasses override it to release resources in the standard dispose
		/// pattern.
		/// </summary>
		protected virtual void Dispose(bool isDisposing) { }

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected internal virtual void OnAttachmentUploaded(string attachmentId) { }

		/// <summary>
		/// OriginalString is used so a relative Uri is passed through unchanged and resolved later
		/// by Services.GetUri.
		/// </summary>
		internal Task<HttpResponseData> ExecuteRequestWithLoginAsync(Uri uri) => ExecuteRequestWithLoginAsync(uri.OriginalString);

		internal Task<HttpResponseData> ExecuteRequestWithLoginAsync(string relativeUri) => ExecuteRequestWithLoginAsync(relativeUri, "GET");

		protected Task<HttpResponseData> ExecuteRequestWithLoginAsync(string relativeUri, Action<TextWriter> writePostRequest)
		{
			return ExecuteRequestWithLoginAsync(relativeUri, "POST", writeRequest: writePostRequest);
		}

		private ResponseProcessorHelper CreateResponseProcessorHelper() => new ResponseProcessorHelper { Services = Services };

		/// <summary>
		/// Packs the callbacks into a helper and routes through the retrying login loop; a null
		/// requestParameters becomes the default ServerRequest parameters inside
		/// ExecuteRequestInnerAsync.
		/// </summary>
		protected internal Task<HttpResponseData> ExecuteRequestWithLoginAsync(string relativeUri, string method, SetRequestParameters? requestParameters = null, bool noTrace = false, Action<HttpResponseReader> configureReader = null, Action<TextWriter> writeRequest = null)
		{
			var helper = CreateResponseProcessorHelper();
			helper.ConfigureReader = configureReader;
			helper.WriteRequest = writeRequest;
			return ExecuteRequestWithLoginAsync(relativeUri, method, helper.ProcessAsync, requestParameters, noTrace);
		}


		/// <summary>
		/// Makes a single attempt. The request and tracer are created fresh on each call and are
		/// disposed only after the awaited processor finishes, so the processor can use both for
		/// the whole response.
		/// </summary>
		private async Task<T> ExecuteRequestInnerAsync<T>(string relativeUri, string method, Func<ExecuteRequestProcessorData, Task<T>> processRequest, SetRequestParameters? rqParameters, bool noTrace)
		{
			using (var request = Services.CreateRequest(Services.GetUri(relativeUri)))
			using (IRequestTracer tracer = noTrace && !Services.EnvironmentInformation.VerboseLoggingEnabled ? null : GetRequestTracer(request))
			{
				_services.SetRequest(request, tracer, rqParameters ?? UploaderServices.DefaultParameters(request, RequestType.ServerRequest));
				request.Accept = ContentEncoder.RequestContentType;
				request.Method = method;
				return await processRequest(new ExecuteRequestProcessorData { Request = request, Tracer = tracer });
			}
		}

		/// <summary>
		/// Only UnauthorizedRequest and ProxyAuthenticationRequired are caught; every other error
		/// propagates at once. The attempt counter runs 0,1,2,3, so there are at most four requests
		/// and three logon prompts before the error is rethrown. Each retry rebuilds the request,
		/// so credentials entered in the prompt take effect.
		/// </summary>
		protected async Task<T> ExecuteRequestWithLoginAsync<T>(string relativeUri, string method, Func<ExecuteRequestProcessorData, Task<T>> processRequest, SetRequestParameters? requestParameters, bool noTrace = false)
		{
			for (int retry = 0; ; retry++)
			{
				try
				{
					return await ExecuteRequestInnerAsync(relativeUri, method, processRequest, requestParameters, noTrace);
				}
				catch (UploadException ex) when (ex.ErrorCode == HttpErrorCode.UnauthorizedRequest || ex.ErrorCode == HttpErrorCode.ProxyAuthenticationRequired)
				{
					if (retry > 2) { throw; }
					var provider = SettingsProvider;
					provider.CurrentSettings.Logout(false);
					provider.Save();
					// Gives up if there is no logon UI, the user cancels, or the settings still
					// lack full connection info and keys after the prompt.
					if (Services.LogonUiHelper == null || !Services.LogonUiHelper.UiShowLogon(provider, true)) { throw; }
					if (!provider.CurrentSettings.HasFullConnectionInfoAndKeys()) { throw; }
				}
			}
		}

		public async Task<string> GetApiKeyForEmailAsync(string email)
		{
			// The email is escaped and its '@' is forced into its %40 form.
			var response = await ExecuteRequestWithLoginAsync("/account/api_key?email=" + Uri.EscapeDataString(email).Replace("@", "%40"));
			string apiKey = GetAndValidate(response).GetData("user/api_key");
			if (string.IsNullOrEmpty(apiKey))
			{
				throw Services.CreateUnexpectedResponseException(response, Utils.LocalizeString(Utils.Messages.EmptyUser));
			}
			return apiKey;
		}

		/// <summary>
		/// Returns the parser when the error list is null or empty; otherwise it joins all messages
		/// with newlines into one server exception.
		/// </summary>
		internal IResponseContentParser GetAndValidate(HttpResponseData responseData)
		{
			var parser = ContentEncoder.CreateParser(responseData);
			string[] errorMessages = parser.ReadErrors();
			if (errorMessages != null && errorMessages.Length > 0)
			{
				throw Services.CreateServerException(string.Join(Environment.NewLine, errorMessages), responseData);
			}
			return parser;
		}

		/// <summary>
		/// Posts email and password to one candidate base URL plus /login, outside the retrying
		/// login loop, so a bad password never opens a prompt here. lastAttempt only selects the
		/// request type. On success it stores the API key and URL in requestSettings and, unless
		/// auto-save is off, copies them into the provider's settings, saves, and reloads server
		/// settings.
		/// </summary>
		private async Task TryConnectAsync(Uri currentUrl, ISelveNorServiceRequestSettingsData requestSettings, string userPassword, bool lastAttempt)
		{
			HttpResponseData response;
			using (var request = Services.CreateRequest(currentUrl, "/login"))
			{
				_services.EnableSsl(request.RequestUri);
				using (IRequestTracer tracer = GetRequestTracer(request))
				{
					_services.SetRequest(request, tracer, lastAttempt
						? RequestType.LoginTryLastAttempt
						: RequestType.LoginTryFirstAttempt);

					request.ContentType = ContentEncoder.RequestContentType;

					request.Method = "POST";
					request.WithRequestWriter(writer => { using (var objectWriter = ContentEncoder.CreateContentSerializer("user", writer)) { objectWriter.WriteField("email", requestSettings.UserName); objectWriter.WriteField("password", userPassword); } });
					response = await ReadResponseAsync(CreateHttpReader(tracer), request);
				}
			}
			string apiKey = GetAndValidate(response).GetData("user/api_key");
			if (string.IsNullOrEmpty(apiKey))
			{
				throw _services.CreateUnexpectedResponseException(response, Utils.LocalizeString(Utils.Messages.EmptyUser));
			}
			requestSettings.PersistedApiKey = apiKey;
			requestSettings.DefaultBaseUrl = currentUrl.ToString();
			if (!_services.NoAutoSaveSettings)
			{
				var provider = SettingsProvider;
				var updateableSettings = provider.CurrentSettings;
				// Import is skipped when the caller passed the provider's own settings object,
				// because that object already holds the new values.
				if (!object.ReferenceEquals(updateableSettings, requestSettings))
				{
					updateableSettings.Import(requestSettings);
				}
				updateableSettings.DefaultBaseUrl = currentUrl.ToString();
				provider.Save();
				await _services.ReadSettingsAsync(updateableSettings);
				// Reading settings may replace DefaultBaseUrl; this restores the URL that just
				// worked and saves again.
				if (updateableSettings.DefaultBaseUrl != currentUrl.ToString())
				{
					updateableSettings.DefaultBaseUrl = currentUrl.ToString();
					provider.Save();
				}
			}
		}

		/// <summary>
		/// Fails fast without network access on a null settings object (ArgumentNullException), an
		/// empty password (UnauthorizedRequest) or no candidate URLs (ServerNotFound). Otherwise it
		/// tries each URL from CollectUrisToTry in order and stops at the first that logs on.
		/// </summary>
		public async Task CheckLogOnAsync(ISelveNorServiceRequestSettingsData requestSettings, string userPassword)
		{
			if (requestSettings == null) { throw new ArgumentNullException(nameof(requestSettings)); }
			if (string.IsNullOrEmpty(userPassword))
			{
				throw _services.CreateUploadException(new ErrorInfo { ErrorMessage = Utils.LocalizeString(Utils.Messages.PleaseLogin), ErrorCode = HttpErrorCode.UnauthorizedRequest });
			}

			var queue = new Queue<Uri>();
			foreach (var url in _services.CollectUrisToTry(requestSettings.DefaultBaseUrl, requestSettings.UrlFragment))
			{
				queue.Enqueue(url);
			}
			if (queue.Count == 0)
			{
				throw _services.CreateUploadException(new ErrorInfo { ErrorMessage = Utils.LocalizeString(Utils.Messages.PleaseLogin), ErrorCode = HttpErrorCode.ServerNotFound });
			}

			ExceptionInfos infos = ExceptionInfos.Create();
			while (queue.Count > 0)
			{
				var item = queue.Dequeue();
				// Computed after Dequeue, so only the final candidate is the last attempt: with
				// three URLs the remaining counts are 2, 1, 0.
				bool lastAttempt = queue.Count == 0;
				try
				{
					await TryConnectAsync(item, requestSettings, userPassword, lastAttempt);
					break;
				}
				catch (Exception ex)
				{
					// Errors that map to an upload error code are recorded so the next URL can be
					// tried. On the last URL the most descriptive recorded error is thrown, using
					// a plain rethrow when it is the current one so its stack is kept.
					var errorCode = Services.GetUploadErrorCode(ex);
					if (errorCode.HasValue)
					{
						infos.Add(ex, errorCode.Value);
						if (lastAttempt)
						{
							var selected = infos.PickMostDescriptive();
							if (object.ReferenceEquals(selected, ex))
							{
								throw;
							}

							throw selected;
						}
					}
					else
					{
						// An error with no upload code ends the loop at once: an earlier
						// descriptive error wins if one was recorded, otherwise the current one is
						// rethrown.
						var selected = infos.PickMostDescriptive();
						if (selected != null)
						{
							throw selected;
						}
						throw;
					}
				}
			}
		}

		/// <summary>
		/// Must be made with Create; a default instance has a null list and Add would throw a
		/// NullReferenceException.
		/// </summary>
		private struct ExceptionInfos
		{
			private List<KeyValuePair<Exception, HttpErrorCode>> all;

			public static ExceptionInfos Create()
			{
				return new ExceptionInfos { all = new List<KeyValuePair<Exception, HttpErrorCode>>() };
			}

			public void Add(Exception ex, HttpErrorCode code)
			{
				all.Add(new KeyValuePair<Exception, HttpErrorCode>(ex, code));
			}

			/// <summary>
			/// Returns null when nothing was recorded, otherwise the first entry whose code is not
			/// UnknownError. If all are UnknownError, FirstOrDefault yields a default pair with a
			/// null key and the first entry is used: [(A,Unknown),(B,Unauthorized)] gives B, and
			/// [(A,Unknown),(C,Unknown)] gives A.
			/// </summary>
			public Exception PickMostDescriptive()
			{
				if (all.Count == 0) { return null; }
				var first = all.FirstOrDefault(a => a.Value != HttpErrorCode.UnknownError);
				return first.Key ?? (all[0].Key);
			}
		}

		internal ISelveNorServiceRequestSettings RequestSettings => _services.RequestSettings;

		public Task InitAsync() => _services.ReadSettingsOnceAsync();

		/// <summary>
		/// These overloads default to GET with no body and accept only an OK status. A null
		/// requestData sends no body and sets no content type; an empty method throws.
		/// </summary>
		internal Task<HttpResponseData> ReadResponseAsync(string relUri, bool noTrace) => ReadResponseAsync(relUri, "GET", null, noTrace);
		internal Task<HttpResponseData> ReadResponseAsync(string relUri, string httpMethod, string requestData, bool noTrace) => ReadResponseAsync(relUri, httpMethod, requestData, ExpectHttpStatus.OkOnly, noTrace);
		internal Task<HttpResponseData> ReadResponseAsync(string relUri, string httpMethod, string requestData, ExpectHttpStatus expectHttpStatus, bool noTrace)
		{
			if (string.IsNullOrEmpty(httpMethod)) { throw new ArgumentNullException(nameof(httpMethod)); }
			return ExecuteRequestWithLoginAsync(relUri, httpMethod, writeRequest: requestData == null ? (Action<TextWriter>)null : (w) => w.Write(requestData), noTrace: noTrace, configureReader: httpReader => { httpReader.ExpectHttpStatus = expectHttpStatus; });
		}

		/// <summary>
		/// Runs a GET through the login retry loop with the FileDownload request type and copies
		/// the response stream into the stream from createStream, which is disposed after the copy.
		/// </summary>
		public Task DownloadFileAsync(Uri url, Func<System.IO.Stream> createStream)
		{
			if (url == null) { throw new ArgumentNullException(nameof(url)); }
			return ExecuteRequestWithLoginAsync(url.ToString(), "GET", async r => {
				var request = r.Request;
				await request.WithResponseStreamAsync(async stream => {
					using (var saveTo = createStream())
					{
						await stream.CopyToAsync(saveTo);
					}
				});
				// A null object is returned so the generic processor has a type; the download
				// needs no result value.
				return (object)null;
			}, new SetRequestParameters { RequestType = RequestType.FileDownload });
		}

		public IUploadAttachmentState UploadStateFactory => _services.UploadStateFactory;
		/// <summary>
		/// POSTs through the login loop, validates server errors, and returns the value at
		/// readXPath; a missing or empty value throws an unexpected-response exception.
		/// </summary>
		protected internal async Task<string> ExecuteRequestPostAsync(string relativeUrl, string readXPath, Action<TextWriter> writeRequest)
		{
			var response = await ExecuteRequestWithLoginAsync(relativeUrl, writeRequest);
			string result = GetAndValidate(response).GetData(readXPath);
			if (string.IsNullOrEmpty(result))
			{
				throw Services.CreateUnexpectedResponseException(response);
			}
			return result;
		}

		public Task<string> CreateFileRequestAsync(FileRequestParameters fileRequestParameters)
		{
			return ExecuteRequestPostAsync("/requests", "request/url", writer => { using (var objectWriter = ContentEncoder.CreateContentSerializer("request", writer)) { objectWriter.WriteField("recipient", fileRequestParameters.Recipient); objectWriter.WriteField("subject", fileRequestParameters.Subject); objectWriter.WriteField("message", fileRequestParameters.Message); objectWriter.WriteField("send_email", fileRequestParameters.SendEmail); objectWriter.WriteField("expires_at", fileRequestParameters.ExpiresAt); objectWriter.WriteField("multiuse", fileRequestParameters.Multiuse); objectWriter.WriteField("bcc_myself", fileRequestParameters.BccMyself); } });
		}

		/// <summary>
		/// Unless the DisableCheckChunks policy is true (a missing policy counts as false), it
		/// first asks the server for the full chunk list, and only traces any failure. If that
		/// gives nothing, it probes chunks one by one and returns null when none are found.
		/// </summary>
		internal async Task<ChunkInfoElement[]> GetServerChunksAsync(UploadAttachmentSession uploadSession, ISelveNorServiceRequestSettings set, ChunkInfo[] chunks)
		{
			ChunkInfoElement[] serverChunks = null;
			string fileAlias = uploadSession.FileAlias;
			if (!SettingsHelper.GetBoolPolicySetting(SelectedSettings, "DisableCheckChunks").GetValueOrDefault())
			{
				try
				{
					serverChunks = await GetChunkInfoAsync(uploadSession.FileAlias);
				}
				catch (Exception ex) { Utils.Trace(ex); }
			}

			if (serverChunks == null)
			{
				using (var uploadInterface = Services.CreateUploadInterface())
				{
					uploadInterface.SetChunkData(fileAlias, 0, uploadSession.ChunkCount);
					var serverFoundChunks = new List<ChunkInfoElement>();
					foreach (var checkChunk in chunks)
					{
						// Only chunks in the UploadAttempted state are probed; others are skipped
						// without ending the scan.
						if (checkChunk.State == ChunkUploadState.UploadAttempted)
						{
							string fragment = uploadInterface.CheckChunkRequestUrl(checkChunk.Element);
							if (!string.IsNullOrEmpty(fragment))
							{
								try
								{
									Uri checkUri = set.GetUri(fragment);
									if (checkUri != null)
									{
										var chunkExists = await DetectChunkExistsAsync(checkUri);
										// An unexpected status (null) counts as missing.
										if (chunkExists ?? false)
										{
											serverFoundChunks.Add(new ChunkInfoElement { Id = checkChunk.Element.Id, Size = checkChunk.Element.Size });
										}
										else
										{
											// The scan stops at the first missing chunk: if
											// attempted chunks 1, 2 and 3 are checked and the
											// server lacks 2, only 1 is returned even if 3 exists.
											break;
										}
									}
								}
								catch (Exception ex)
								{
									Utils.Trace(ex);
									break;
								}
							}
						}
					}
					if (serverFoundChunks.Any())
					{
						serverChunks = serverFoundChunks.ToArray();
					}
				}
			}
			return serverChunks;
		}

		/// <summary>
		/// Maps the status: 200 gives true, 206 gives false, and any other status gives null.
		/// </summary>
		private async Task<bool?> DetectChunkExistsAsync(Uri checkUri)
		{
			var response = await ExecuteRequestWithLoginAsync(checkUri.ToString(), configureReader: (HttpResponseReader httpReader) => { httpReader.ExpectHttpStatus = (ExpectHttpStatus)999; });
			switch (response.StatusCode)
			{
				case 200: return true;
				case 206: return false;
				default: return null;
			}
		}

		private async Task<ChunkInfoElement[]> GetChunkInfoAsync(string name)
		{
			// The reader is set to accept NotFound as well, and the encoder turns the response
			// into chunk elements.
			var response = await ExecuteRequestWithLoginAsync("/attachments/available_chunks?filename=" + Uri.EscapeDataString(name), configureReader: (HttpResponseReader httpReader) => { httpReader.ExpectHttpStatus = ExpectHttpStatus.NotFound; });
			return ContentEncoder.ParseGetChunksResponse(response);
		}

		/// <summary>
		/// Returns true only for a WebException that carries an HttpWebResponse with status 404; a
		/// null exception or a non-HTTP response gives false.
		/// </summary>
		private static bool IsHttpNotFound(WebException ex)
		{
			if (ex == null) { return false; }
			return (ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound;
		}

		internal IRequestTracer GetRequestTracer(IHttpRequestService request) => _services.GetRequestTracer(request);
		private string GetApiKey() => _services.GetApiKey();

		/// <summary>
		/// Calls ExecuteRequestInnerAsync directly with authentication off, so there is no logon
		/// retry and the server error list is not checked. It builds new, non-updateable settings
		/// with the one-time API key, registers the file-drop URL, and installs them as the
		/// services' RequestSettings for later calls.
		/// </summary>
		public async Task<SharedSettings> GetFileDropInfoAsync(Uri uri)
		{
			var helper = CreateResponseProcessorHelper();
			var response = await ExecuteRequestInnerAsync(uri.OriginalString, "GET", helper.ProcessAsync, new SetRequestParameters { AuthenticateRequest = false }, false);

			var responseValidator = ContentEncoder.CreateParser(response);
			var result = Services.CreateNewSettings();
			result.OnetimeApiKey = responseValidator.GetData("filedrop/api_key");
			result.IsNotUpdateable = true;
			result.DefaultBaseUrl = uri.ToString();
			result.RegisterUri(RelUrl_FileDrop, uri);
			// NumberStyles.None accepts digits only: "1024" gives 1024, while " 1024" or "-5" fail
			// and leave the default.
			if (long.TryParse(responseValidator.GetData("filedrop/max_upload_size"), NumberStyles.None, CultureInfo.InvariantCulture, out long maxMbSize))
			{
				result.MaxMbSize = maxMbSize;
			}
			if (int.TryParse(responseValidator.GetData("filedrop/version_numeric"), NumberStyles.None, CultureInfo.InvariantCulture, out int serverVersionNumeric))
			{
				result.ServerVersionSequenceNumber = serverVersionNumeric;
			}

			// blocked_extensions is preferred, then invalid_extensions, and the existing default
			// is kept when both are absent or empty.
			result.BlockedExtensionsArray = ParseList(responseValidator, "filedrop/blocked_extensions") ?? ParseList(responseValidator, "filedrop/invalid_extensions") ?? result.BlockedExtensionsArray;
			result.AcceptedFileTypes = ParseList(responseValidator, "filedrop/accepted_filetypes") ?? ParseList(responseValidator, "filedrop/limited_extensions") ?? result.AcceptedFileTypes;
			_services.RequestSettings = result;
			return result;
		}

		/// <summary>
		/// Splits on commas and spaces and drops empties, so "exe, bat,,cmd" gives exe, bat, cmd.
		/// Missing or empty data gives null so the caller's ?? fallback applies.
		/// </summary>
		private static string[] ParseList(IResponseContentParser helper, string path)
		{
			string blockedValue = helper.GetData(path);
			return string.IsNullOrEmpty(blockedValue) ? null : 
				blockedValue.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
		}

		public Task<HttpResponseData> SendToFileDropAsync(string from, string subject, string body, IEnumerable<string> sourceAttachments, IEnumerable<KeyValuePair<string, string>> requestParameters)
		{
			return SendToFileDropAsync(null, from, subject, body, sourceAttachments, requestParameters);
		}

		/// <summary>
		/// Reads settings once and posts to the given URI or to the registered file-drop URL,
		/// outside the login retry loop. The body is a "message" object with the API key, the
		/// sender, subject, text, attachments and then each extra parameter as its own field.
		/// </summary>
		public async Task<HttpResponseData> SendToFileDropAsync(Uri uri, string from, string subject, string body, IEnumerable<string> sourceAttachments, IEnumerable<KeyValuePair<string, string>> requestParameters)
		{
			var set = await Services.ReadSettingsOnceAsync();
			using (var request = Services.CreateRequest(uri ?? set.GetUri(RelUrl_FileDrop)))
			using (IRequestTracer tracer = GetRequestTracer(request))
			{
				request.ContentType = ContentEncoder.RequestContentType;
				request.Method = "POST";
				_services.SetRequest(request, tracer, new SetRequestParameters { AuthenticateRequest=true, RequestType = RequestType.ServerRequest });
				request.WithRequestWriter(coreWriter => {
					using (var writeTrace = tracer.GetWriter(coreWriter))
					using (var objectWriter = ContentEncoder.CreateContentSerializer("message", writeTrace))
					{
						objectWriter.WriteField("api_key", GetApiKey());
						objectWriter.WriteField("from", from);
						Write(objectWriter, subject, body, sourceAttachments);
						if (requestParameters != null)
						{
							foreach (var parameter in requestParameters)
							{
								objectWriter.WriteField(parameter.Key, parameter.Value);
							}
						}
					}
				});
				var reader = CreateHttpReader(tracer);
				return await ReadResponseAsync(reader, request);
			}
		}

		/// <summary>
		/// Returns the ids unchanged by default; subclasses can map source attachments to server
		/// ids.
		/// </summary>
		protected virtual IEnumerable<string> ResolveAttachments(IEnumerable<string> sourceAttachments)
		{
			return sourceAttachments;
		}

		/// <summary>
		/// Uses requestSettings when it is SharedSettings, otherwise the provider's current
		/// settings, and falls back to AuthenticationNeeded when both are null.
		/// </summary>
		private SecureOption GetDefaultSecureOption(ISelveNorServiceRequestSettings requestSettings)
		{
			var shared = (requestSettings as SharedSettings) ?? SettingsProvider.CurrentSettings;
			if (shared != null) { return shared.DefaultSecureOptions; }
			return SecureOption.AuthenticationNeeded;
		}

		/// <summary>
		/// The expiry is written as a zero-padded four-digit year, two-digit month and two-digit
		/// day with the time dropped; expires_after is sent only when positive. require_login is
		/// false only when SecureOption is exactly Unsecured, so an unset option means login is
		/// required and authorization comes from the default secure option.
		/// </summary>
		public async Task<FootnoteInfo?> SendMessageAsync(SendMessageInfo messageInfo, SendMessageOptions options, IEnumerable<string> sourceAttachments)
		{
			var response = await ExecuteRequestWithLoginAsync("/message",
				writer => { using (var objectWriter = ContentEncoder.CreateContentSerializer("message", writer)) { objectWriter.WriteArray("recipients", "recipient", messageInfo.RecipientsTo); objectWriter.WriteArray("cc", "cc", messageInfo.RecipientsCc); objectWriter.WriteArray("bcc", "bcc", messageInfo.RecipientsBcc); if (!string.IsNullOrEmpty(messageInfo.Sender)) { objectWriter.WriteField("sender", messageInfo.Sender); } if (options.ExpiresAt is DateTime expiresAt) { objectWriter.WriteField("expires_at", string.Format(CultureInfo.InvariantCulture, "{0:0000}-{1:00}-{2:00}", expiresAt.Year, expiresAt.Month, expiresAt.Day)); } if (options.ExpiresAfterDownloads > 0) { objectWriter.WriteField("expires_after", options.ExpiresAfterDownloads); } Write(objectWriter, messageInfo.Subject, messageInfo.HtmlBody, sourceAttachments); objectWriter.WriteField("send_email", options.NotifyRecipients != NotifyRecipients.No); objectWriter.WriteField("private_message", options.PrivateMessage); objectWriter.WriteField("require_login", options.SecureOption != SecureOption.Unsecured); objectWriter.WriteField("authorization", (int)(options.SecureOption.GetValueOrDefault(GetDefaultSecureOption(_services.RequestSettings)))); } });
			return ParseAsFootnote(response);
		}

		/// <summary>
		/// Errors while parsing, including server errors from GetAndValidate, are caught, logged
		/// and shown to the user instead of thrown. An empty result then throws an
		/// unexpected-response exception, so this method returns a value or throws.
		/// </summary>
		private FootnoteInfo? ParseAsFootnote(HttpResponseData response)
		{
			var result = new FootnoteInfo();
			var ex = Utils.ExecuteAndReturnError(() => {
				var parser = GetAndValidate(response);
				var plain = parser.GetData("message/plain");
				// Line endings are normalized: "a\r\nb" becomes "a", Environment.NewLine, "b".
				if (plain != null) { result.Plaintext = plain.Replace("\r", "").Replace("\n", Environment.NewLine); }
				var html = parser.GetData("message/html");
				if (html != null) { result.Html = html; }
			});
			if (ex != null)
			{
				Utils.ExecuteAndLogError(() => NotifyParseException(response, ex));
			}
			if (result.IsEmpty)
			{
				throw _services.CreateUnexpectedResponseException(response);
			}
			return result;
		}

		private static void NotifyParseException(HttpResponseData response, Exception ex)
		{
			Utils.TraceError(Utils.Format("Error while loading response: {0}\r\n{1}", response, ex.ToString()));
			CoreLogic.UiHelper.UiNotifyError(Utils.Messages.GenericHttpError + Environment.NewLine + Environment.NewLine + response.Response);
		}

		private void Write(IContentSerializer writer, string subject, string body, IEnumerable<string> sourceAttachments)
		{
			// The subject is written in Html mode and the body in Text mode; attachments are
			// enumerated lazily while the array is serialized.
			writer.WriteField("subject", subject, TextMode.Html);
			writer.WriteField("message", body, TextMode.Text);
			writer.WriteArray("attachments", "attachment", ResolveAndConfirmAttachments(sourceAttachments));
		}

		/// <summary>
		/// An iterator: nothing runs until the serializer enumerates it. Each id is confirmed only
		/// when the consumer asks for the next item, so an id is confirmed only if enumeration
		/// moves past it.
		/// </summary>
		private IEnumerable<string> ResolveAndConfirmAttachments(IEnumerable<string> sourceAttachments)
		{
			var attachmentsToUse = ResolveAttachments(sourceAttachments);
			if (attachmentsToUse != null)
			{
				foreach (var attachmentId in attachmentsToUse)
				{
					yield return attachmentId;
					ConfirmAttachmentUsage(attachmentId);
				}
			}
		}

		/// <summary>
		/// By default it drops the attachment from the upload state once the message has used it.
		/// </summary>
		protected virtual void ConfirmAttachmentUsage(string attachmentId)
		{
			UploadStateFactory.DropAttachment(attachmentId);
		}

		private Task<HttpResponseData> ReadResponseAsync(HttpResponseReader reader, IHttpRequestService request)
		{
			return _services.ReadResponseAsync(reader, request);
		}

		/// <summary>
		/// Sends DELETE to the logout URL through the login retry loop and accepts only an OK
		/// status.
		/// </summary>
		public Task DeleteSessionAsync()
		{
			return ReadResponseAsync(DeleteSessionUrl, "DELETE", null, false);
		}

		/// <summary>
		/// Sends a plain request outside the login retry loop. A 200 response is parsed into
		/// capabilities, with ApiEnabled false when absent and ServerSAML.Supported as the parse
		/// fallback; any other status gives Supported = false.
		/// </summary>
		public async Task<ServerCapabilitiesInfo> GetServerCapabilitiesAsync(Uri uri)
		{
			try
			{
				using (var request = Services.CreateRequest(uri))
				using (IRequestTracer tracer = GetRequestTracer(request))
				{
					request.Accept = ContentEncoder.RequestContentType;
					HttpResponseData proposal;
					var reader = CreateHttpReader(tracer);
					proposal = await ReadResponseAsync(reader, request);
				
					if (proposal.StatusCode == 200)
					{
						var proposalParser = ContentEncoder.CreateParser(proposal);
						return new ServerCapabilitiesInfo
						{
							Supported = true,
							ApiEnabled = proposalParser.GetDataBool("settings/api_enabled") ?? false,
							WebAuthUrl = proposalParser.GetData("settings/api_web/auth_url"),
							WebLogoutUrl = proposalParser.GetData("settings/api_web/logout_url"),
							SamlAuthUrl = proposalParser.GetData("settings/api_web/saml_auth_url"),
							SamlLogoutUrl = proposalParser.GetData("settings/api_web/saml_logout_url"),
							SAML = Utils.ParseEnum(proposalParser.GetData("settings/api_web/saml_authentication"), ServerSAML.Supported),
							Message = proposalParser.GetData("message"),
						};
					}
				}
			}
			catch (Exception ex)
			{
				// Errors are always rethrown but traced only when the base exception is neither a
				// WebException nor a ProtocolViolationException.
				var baseEx = ex.GetBaseException();
				if (!(baseEx is WebException || baseEx is ProtocolViolationException))
				{
					Utils.Trace(ex);
				}
				throw;
			}

			return new ServerCapabilitiesInfo { Supported = false };
		}
	}
}
