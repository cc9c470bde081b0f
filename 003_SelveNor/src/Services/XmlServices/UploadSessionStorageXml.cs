/*
 * Keeps upload sessions grouped by source file. Each source path maps to an entry that holds the
 * file's recorded info and its sessions, and a second dictionary indexes every session by Id; a
 * single lock guards both. Lookups first purge sessions older than seven days and replace an entry
 * whose recorded file info no longer matches the file on disk. PickOrCreateSession reuses a
 * compatible session or starts a new one. RecordUploadAttempt and UpdateSession hand the whole
 * store to the serializer, and XmlDatabase exposes and restores its contents as an array.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using SelveNor.Fta;
using SelveNor.Settings;

namespace SelveNor.Services.XmlServices
{
	public class UploadSessionStorageXml : IUploadAttachmentState
	{
		/// <summary>
		/// Paths are compared case-insensitively, so C:\A.txt and c:\a.txt share one entry.
		/// </summary>
		Dictionary<string, UploadSessionInProgressInfoElement> allElements = new Dictionary<string, UploadSessionInProgressInfoElement>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// This Id index is updated alongside allElements by the XmlDatabase setter, GetElement,
		/// session creation and RemoveExpiredTransfers.
		/// </summary>
		Dictionary<Guid, UploadAttachmentSession> allSessions = new Dictionary<Guid, UploadAttachmentSession>();
		readonly object syncLock = new object();

		[XmlIgnore]
		public Action<UploadAttachmentSession> OnSessionStarted;

		[DependencyInjection]
		internal ISelveNorServiceRequestSettings Settings { get; set; }

		[DependencyInjection]
		internal ILocalFileProvider FileProvider { get; set; }
		
		/// <summary>
		/// When this is unset, Save does nothing.
		/// </summary>
		internal ISerializer<UploadSessionStorageXml> Serializer { get; set; }


		/// <summary>
		/// The getter returns a snapshot array, and the setter rebuilds both indexes from scratch.
		/// </summary>
		public UploadSessionInProgressInfoElement[] XmlDatabase
		{
			get
			{
				lock (syncLock)
				{
					return new List<UploadSessionInProgressInfoElement>(allElements.Values).ToArray();
				}
			}
			set
			{
				lock (syncLock)
				{
					allElements.Clear();
					allSessions.Clear();
					if (value != null)
						foreach (var item in value)
						{
							// Entries without source info are dropped, and sessions with an empty
							// Id stay on their entry but are not indexed.
							if (item != null && item.SourceInfo.HasValue)
							{
								allElements[item.SourceInfo.SourceFilePath] = item;
								foreach (var s in item.AllSessions)
								{
									if (s != null && s.Id != Guid.Empty)
										allSessions[s.Id] = s;
								}
							}
						}
				}
			}
		}

		/// <summary>
		/// Returns null when the path has no entry or its recorded info no longer matches the file.
		/// </summary>
		public UploadAttachmentSession[] GetAllSessions(string sourceFilePath)
		{
			lock (syncLock)
			{
				var element = GetElement(sourceFilePath, false);
				return element != null ? element.Sessions : null;
			}
		}

		/// <summary>
		/// Removes only the path entry, so the next creating lookup for that path starts a fresh
		/// entry.
		/// </summary>
		public void DropCachedInfo(string sourceFilePath)
		{
			lock (syncLock)
			{
				allElements.Remove(sourceFilePath);
			}
		}
		public void DropAttachment(string attachmentId)
		{
			lock (syncLock)
			{
				// Keys are collected during the loop and removed after it, because a Dictionary
				// cannot change while it is being enumerated.
				var dropKeys = new HashSet<string>();
				foreach (var item in allElements)
				{
					if (item.Value.RemoveSessions(a => a.UploadedAttachmentId == attachmentId) > 0)
					{
						if (!item.Value.HasSessions)
							dropKeys.Add(item.Key);
					}
				}
				foreach (var key in dropKeys)
				{
					allElements.Remove(key);
				}
			}
		}
		
		UploadSessionInProgressInfoElement GetElement(string sourceFilePath, bool autoCreate)
		{
			// An existing entry whose recorded info differs from the file's current info is
			// treated as missing. With autoCreate it is replaced by a fresh entry and the old
			// entry's sessions leave the Id index; without autoCreate the method returns null.
			RemoveExpiredTransfers();
			UploadSessionInProgressInfoElement element = null;
			var sourceInfo = GetSourceInfo(sourceFilePath);
			lock(syncLock)
			{
				UploadSessionInProgressInfoElement dropElement = null;
				
				if (allElements.ContainsKey(sourceFilePath))
				{
					element = allElements[sourceFilePath];
					dropElement = element;
					if (sourceInfo.HasValue)
					{
						// if sourceFilePath is the same but file length has changed; invalidate session
						if (!element.SourceInfo.IsSameAs(sourceInfo))
						element = null;
					}
				}
				if (element == null && autoCreate)
				{
					element = new UploadSessionInProgressInfoElement { SourceInfo = sourceInfo };
					allElements[sourceFilePath] = element;

					if (dropElement != null)
					{
						foreach (var session in dropElement.AllSessions)
						{
							allSessions.Remove(session.Id);
						}
					}
				}
			}
			return element;
		}

		UploadAttachmentSourceInfo GetSourceInfo(string filePath)
		{
			UploadAttachmentSourceInfo res = new UploadAttachmentSourceInfo();
			// With no file provider, or when the file does not exist, the length keeps its default
			// value.
			var fi = FileProvider?.GetFile(filePath);
			res.SourceFilePath = filePath;
			if (fi != null && fi.Exists)
				res.SourceFileLength = fi.Length;
			return res;
		}

		public UploadAttachmentSession CreateNewSession(string sourceFilePath)
		{
			// GetElement takes the same lock again; Monitor locks are re-entrant, so this nesting
			// works.
			lock (syncLock)
			{
				return CreateNewSessionInner(sourceFilePath);
			}
		}

		UploadAttachmentSession CreateNewSessionInner(string sourceFilePath)
		{
			var element = GetElement(sourceFilePath, true);
			var session = CreateNewSessionInner(element);
			// The file's own name is the new session's alias, the file name the upload sends.
			session.FileAlias = Path.GetFileName(sourceFilePath);
			return session;
		}
		UploadAttachmentSession CreateNewSessionInner(UploadSessionInProgressInfoElement el)
		{
			// Each new session gets a fresh Guid, the current chunk length and the entry's path.
			// It is then indexed, added to the entry and announced through OnSessionStarted.
			var session = new UploadAttachmentSession { Id = Guid.NewGuid(), UploadStartedUtc = DateTime.UtcNow, ChunkLengthInBytes = CurrentChunkLength, SourceFilePath = el.SourceInfo.SourceFilePath };
			allSessions[session.Id] = session;
			el.AddSession(session);
			OnSessionStarted?.Invoke(session);
			return session;
		}

		long CurrentChunkLength
		{
			get
			{
				// Returns zero when no settings are injected, so new sessions then record a chunk
				// length of 0.
				return Settings?.ChunkLengthToUpload ?? 0L;
			}
		}

		public UploadAttachmentSession PickOrCreateSession(string sourceFilePath, string fileAlias, bool includeFinished)
		{
			lock (syncLock)
			{
				var el = GetElement(sourceFilePath, true);
				var sourceInfo = GetSourceInfo(sourceFilePath);
				var currentFileLength = sourceInfo.SourceFileLength;
				// Sessions are reused only if the file has not shrunk below the length recorded on
				// the entry.
				if (el.SourceInfo.SourceFileLength <= currentFileLength)
				{
					var ChunkLength = CurrentChunkLength;
					foreach (var session in el.AllSessions)
					{
						if (session.LastError.HasValue) // ErrorInfo is a struct: HasValue tells a recorded error
						{
							// ignore invalidate session
						}
						else if (string.Equals(session.FileAlias, fileAlias, StringComparison.OrdinalIgnoreCase))
						{
							// A finished session is reused only when includeFinished is set and
							// the length is unchanged, for example recorded 1000 and current 1000.
							if (session.HasFinished)
							{
								if (!includeFinished)
									continue;
								if (el.SourceInfo.SourceFileLength != currentFileLength)
									continue;
							}

							// A session made with a different chunk length is passed over, for
							// example 4096 recorded against 8192 configured.
							if (session.ChunkLengthInBytes == ChunkLength)
							{
								// The reused session is pointed at the path given in this call.
								session.SourceFilePath = sourceFilePath;
								return session;
							}
						}
					}
				}

				// When nothing matches, a new session is created on the same entry and carries the
				// caller's alias.
				var res = CreateNewSessionInner(el);
				res.FileAlias = fileAlias;
				return res;
			}
		}
		public void RecordUploadAttempt(UploadAttachmentSession session, ChunkInfoElement? chunkInfo)
		{
			if (session == null)
				throw new ArgumentNullException("session");
			session.LastUploadAttemptUtc = DateTime.UtcNow;

			// Every attempt persists the whole store before the trace line is written.
			Save();

			// A null chunkInfo is logged as position 0 and length 0.
			Utils.TraceVerbose(string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0}: Attempt to upload file '{1}' with session {2}, position {3:#,##0}, chunk of length {4:#,##0}", DateTime.Now, session.FileAlias, session.Id, chunkInfo != null ? chunkInfo.Value.Start : 0L, chunkInfo != null ? chunkInfo.Value.Size : 0L));
		}

		public void UpdateSession(UploadAttachmentSession session)
		{
			Save();
		}

		void Save()
		{
			Utils.ExecuteAndLogError(() =>
			{
				// The whole store is passed to the serializer, not only the changed session.
				Serializer?.Save(this);
			});
		}
		
		public void RemoveExpiredTransfers()
		{
			// Sessions started more than seven days ago are dropped, whatever their progress.
			var removeAllThresholdUtc = DateTime.UtcNow.Subtract(TimeSpan.FromDays(7));
			
			lock (syncLock)
			{
				// Iterates over a copy, so entries can be removed from allElements inside the
				// loop.
				foreach (var item in new List<KeyValuePair<string, UploadSessionInProgressInfoElement>>(allElements))
				{
					item.Value.RemoveSessions(s =>
						{
							if (s.UploadStartedUtc < removeAllThresholdUtc)
							{
								allSessions.Remove(s.Id);
								return true;
							}
							
							return false;
						});
					// Entries left with no sessions are removed entirely.
					if (!item.Value.HasSessions)
						allElements.Remove(item.Key);
				}
			}
		}
	}
}
