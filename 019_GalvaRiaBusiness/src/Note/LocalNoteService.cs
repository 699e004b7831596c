/*
 * Keeps per-account stock notes in memory and persists them as an indented JSON list in a file
 * resolved from the current user's storage identity. Every public method, once past its argument
 * checks, takes the single-slot semaphore and reloads the list whenever the current account key
 * differs from the one last loaded successfully, then reads or mutates _notes. Writers snapshot
 * the list first, change it, and write the whole list through a temporary file; if the write fails
 * with an I/O or access error, they restore the snapshot and rethrow. Change events fire only
 * after the semaphore is released. Notes that carry the spare-title flag and have blank content
 * act as title carriers: they hold a standalone title and are hidden from the note list.
 */
using GalvaRia.Business.Paths;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.Authentication;
using GalvaRia.Interface.Notes;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Note;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Util;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Business.Note
{
    public sealed class LocalNoteService : INoteService
    {
        private const string StoreFileName = "notes.json";

        /// <summary>
        /// Used both to write and to read the store; WriteIndented only affects the written file.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        /// <summary>
        /// Serializes all access to _notes, _loadedAccountKey and _loadFailed. It is not reentrant,
        /// so nothing that runs while it is held may wait on it again; this is why events are
        /// raised only after it is released.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);
        private readonly List<NoteDataModel> _notes = new();
        /// <summary>
        /// Account whose file _notes currently reflects; null means nothing is loaded yet or the
        /// last load failed, so the next call reads the file again.
        /// </summary>
        private string? _loadedAccountKey;
        /// <summary>
        /// Set when the file existed but could not be read or parsed; while set,
        /// SaveToLocalFileCore refuses to write, so the unread file is not overwritten by the empty
        /// in-memory list.
        /// </summary>
        private bool _loadFailed;

        public event Action? NoteListChanged;
        /// <summary>
        /// Raised right after NoteListChanged, and only when the changed note's security is valid.
        /// </summary>
        public event Action<Security>? NoteChanged;

        public async Task<List<NoteDataModel>> GetNotesAsync(Security security)
        {
            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                EnsureLoadedForCurrentUserUnderLock();
                // Title carriers are filtered out and each remaining note is copied, so callers
                // cannot mutate the stored instances; an invalid security yields an empty list.
                return GetNotesCore(security)
                    .Where(note => !IsSpareTitleCarrier(note))
                    .Select(note => note.Copy())
                    .ToList();
            }
            finally
            {
                _lock.Release();
            }
        }

        public NoteDataModel GetLatestNote(Security security)
        {
            // Blocks the calling thread on the same semaphore the async methods await.
            _lock.Wait();
            try
            {
                EnsureLoadedForCurrentUserUnderLock();
                // Returns a merged summary built from all notes for the security, not a single
                // stored note; null when the security has none.
                return GetLatestNoteCore(security)?.Copy();
            }
            finally
            {
                _lock.Release();
            }
        }

        public bool HasNote(Security security)
        {
            _lock.Wait();
            try
            {
                EnsureLoadedForCurrentUserUnderLock();
                // True when any note exists for the security, a bare title carrier included.
                return GetLatestNoteCore(security) is not null;
            }
            finally
            {
                _lock.Release();
            }
        }

        public string GetNoteTitle(Security security)
        {
            _lock.Wait();
            try
            {
                EnsureLoadedForCurrentUserUnderLock();
                // Takes the newest spare-titled note with a non-blank title, whether or not it
                // also has content; returns an empty string when there is none.
                return GetLatestSpareTitleCore(security)?.Title ?? string.Empty;
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task ClearSpareTitleAsync(IEnumerable<Security> securities)
        {
            // When normalization leaves no securities, returns before the semaphore is taken and
            // raises no events.
            List<Security> targets = NormalizeSecurities(securities);
            if (targets.Count == 0)
            {
                return;
            }

            string normalizedAccountKey = string.Empty;
            List<Security> changedSecurities = new();
            List<NoteDataModel>? notesSnapshot = null;
            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                normalizedAccountKey = EnsureLoadedForCurrentUserUnderLock();
                // The snapshot is a deep copy because the loop below flips IsSpareTitle on the
                // stored note objects in place.
                notesSnapshot = CloneNotesSnapshotCore();
                foreach (Security security in targets)
                {
                    bool changed = false;
                    foreach (NoteDataModel note in GetNotesCore(security))
                    {
                        if (!note.IsSpareTitle)
                        {
                            continue;
                        }

                        // Only the flag is cleared and the title text stays, so GetNoteTitle stops
                        // returning it, and a former carrier with blank content is no longer
                        // filtered out of GetNotesAsync.
                        note.IsSpareTitle = false;
                        changed = true;
                    }

                    if (changed)
                    {
                        changedSecurities.Add(security);
                    }
                }

                // Nothing changed: return without writing; the finally block still releases the
                // semaphore, and no events fire.
                if (changedSecurities.Count == 0)
                {
                    return;
                }

                try
                {
                    SaveToLocalFileCore(normalizedAccountKey);
                }
                catch (IOException ex)
                {
                    // Rolls the in-memory flags back so memory matches the file that failed to
                    // update, then rethrows to the caller.
                    RestoreNotesSnapshotCore(notesSnapshot);
                    LogHelper.Quote.LogError($"[LocalNoteService] Save local store failed: {normalizedAccountKey}, {ex}");
                    throw;
                }
                catch (UnauthorizedAccessException ex)
                {
                    RestoreNotesSnapshotCore(notesSnapshot);
                    LogHelper.Quote.LogError($"[LocalNoteService] Save local store failed: {normalizedAccountKey}, {ex}");
                    throw;
                }
            }
            finally
            {
                _lock.Release();
            }

            // Raised outside the semaphore so handlers can call back into the service.
            foreach (Security security in changedSecurities)
            {
                NotifyNoteChanged(security);
            }
        }

        public async Task SetSpareTitleAsync(Security security, string title)
        {
            // An invalid security returns without touching the store or raising events.
            if (Security.IsNullOrBad(security))
            {
                return;
            }

            // The title is trimmed, so an all-whitespace title is stored as empty;
            // GetLatestSpareTitleCore then skips it and GetNoteTitle returns empty.
            string normalizedTitle = title.Trim();
            string normalizedAccountKey = string.Empty;
            List<NoteDataModel>? notesSnapshot = null;
            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                normalizedAccountKey = EnsureLoadedForCurrentUserUnderLock();
                notesSnapshot = CloneNotesSnapshotCore();
                // Reuses the newest carrier for the security, so repeated calls update one entry
                // instead of adding more.
                NoteDataModel? titleCarrier = GetLatestSpareTitleCarrierCore(security);
                if (titleCarrier is null)
                {
                    // The new carrier has blank content, which keeps it out of GetNotesAsync
                    // results.
                    titleCarrier = new NoteDataModel
                    {
                        Security = security,
                        SecurityName = ResolveSecurityName(security),
                        Content = string.Empty,
                        CreatedTime = DateTime.Now
                    };
                    _notes.Add(titleCarrier);
                }

                titleCarrier.Title = normalizedTitle;
                titleCarrier.IsSpareTitle = true;
                titleCarrier.UpdatedTime = DateTime.Now;

                try
                {
                    SaveToLocalFileCore(normalizedAccountKey);
                }
                catch (IOException ex)
                {
                    RestoreNotesSnapshotCore(notesSnapshot);
                    LogHelper.Quote.LogError($"[LocalNoteService] Save local store failed: {normalizedAccountKey}, {ex}");
                    throw;
                }
                catch (UnauthorizedAccessException ex)
                {
                    RestoreNotesSnapshotCore(notesSnapshot);
                    LogHelper.Quote.LogError($"[LocalNoteService] Save local store failed: {normalizedAccountKey}, {ex}");
                    throw;
                }
            }
            finally
            {
                _lock.Release();
            }

            NotifyNoteChanged(security);
        }

        public async Task<NoteDataModel?> AddNoteAsync(NoteDataModel note)
        {
            // Works on a copy so the caller's object is never stored; a blank id gets a new GUID
            // in hyphenated form.
            var copy = note.Copy();
            if (string.IsNullOrWhiteSpace(copy.NoteId))
            {
                copy.NoteId = Guid.NewGuid().ToString("D");
            }

            // Keeps a caller-supplied creation time; only the default DateTime is replaced with
            // the current time.
            copy.CreatedTime = copy.CreatedTime == default ? DateTime.Now : copy.CreatedTime;
            copy.UpdatedTime = DateTime.Now;
            string normalizedAccountKey = string.Empty;
            List<NoteDataModel>? notesSnapshot = null;

            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                normalizedAccountKey = EnsureLoadedForCurrentUserUnderLock();
                // The snapshot is taken before the add, so a failed save drops the new note again.
                notesSnapshot = CloneNotesSnapshotCore();
                _notes.Add(copy);
                try
                {
                    SaveToLocalFileCore(normalizedAccountKey);
                }
                catch (IOException ex)
                {
                    RestoreNotesSnapshotCore(notesSnapshot);
                    LogHelper.Quote.LogError($"[LocalNoteService] Save local store failed: {normalizedAccountKey}, {ex}");
                    throw;
                }
                catch (UnauthorizedAccessException ex)
                {
                    RestoreNotesSnapshotCore(notesSnapshot);
                    LogHelper.Quote.LogError($"[LocalNoteService] Save local store failed: {normalizedAccountKey}, {ex}");
                    throw;
                }
            }
            finally
            {
                _lock.Release();
            }

            NotifyNoteChanged(copy.Security);
            // Returns another copy, so later changes by the caller do not reach the stored note.
            return copy.Copy();
        }

        public async Task UpdateNoteAsync(NoteDataModel note)
        {
            string normalizedAccountKey = string.Empty;
            Security notifiedSecurity = note.Security;
            List<NoteDataModel>? notesSnapshot = null;

            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                normalizedAccountKey = EnsureLoadedForCurrentUserUnderLock();
                notesSnapshot = CloneNotesSnapshotCore();
                // Matches on NoteId with an ordinal comparison; an unknown id returns without
                // saving or raising events.
                int index = _notes.FindIndex(existing => string.Equals(existing.NoteId, note.NoteId, StringComparison.Ordinal));

                if (index < 0)
                {
                    return;
                }

                // Replaces the whole entry with a copy of the argument, so every field,
                // CreatedTime included, comes from the caller; only UpdatedTime is set here.
                var copy = note.Copy();
                copy.UpdatedTime = DateTime.Now;
                _notes[index] = copy;
                notifiedSecurity = copy.Security;
                try
                {
                    SaveToLocalFileCore(normalizedAccountKey);
                }
                catch (IOException ex)
                {
                    RestoreNotesSnapshotCore(notesSnapshot);
                    LogHelper.Quote.LogError($"[LocalNoteService] Save local store failed: {normalizedAccountKey}, {ex}");
                    throw;
                }
                catch (UnauthorizedAccessException ex)
                {
                    RestoreNotesSnapshotCore(notesSnapshot);
                    LogHelper.Quote.LogError($"[LocalNoteService] Save local store failed: {normalizedAccountKey}, {ex}");
                    throw;
                }
            }
            finally
            {
                _lock.Release();
            }

            NotifyNoteChanged(notifiedSecurity);
        }

        public async Task DeleteNoteAsync(string noteId)
        {
            string normalizedAccountKey = string.Empty;
            // Stays BadSecurity unless a note is removed; when no note is found, the early return
            // below skips notification anyway.
            Security notifiedSecurity = Security.BadSecurity;
            List<NoteDataModel>? notesSnapshot = null;

            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                normalizedAccountKey = EnsureLoadedForCurrentUserUnderLock();
                notesSnapshot = CloneNotesSnapshotCore();
                // Takes the first note with a matching id (ordinal comparison); if ids repeat,
                // only that one is removed.
                NoteDataModel? note = _notes.Find(existing => string.Equals(existing.NoteId, noteId, StringComparison.Ordinal));

                if (note is null)
                {
                    return;
                }

                notifiedSecurity = note.Security;
                _notes.Remove(note);
                try
                {
                    SaveToLocalFileCore(normalizedAccountKey);
                }
                catch (IOException ex)
                {
                    RestoreNotesSnapshotCore(notesSnapshot);
                    LogHelper.Quote.LogError($"[LocalNoteService] Save local store failed: {normalizedAccountKey}, {ex}");
                    throw;
                }
                catch (UnauthorizedAccessException ex)
                {
                    RestoreNotesSnapshotCore(notesSnapshot);
                    LogHelper.Quote.LogError($"[LocalNoteService] Save local store failed: {normalizedAccountKey}, {ex}");
                    throw;
                }
            }
            finally
            {
                _lock.Release();
            }

            NotifyNoteChanged(notifiedSecurity);
        }

        private string EnsureLoadedForCurrentUserUnderLock()
        {
            // The key is read from the current user identity on every call, so a user switch is
            // picked up by the next operation.
            string accountKey = GetCurrentAccountKey();
            if (string.Equals(_loadedAccountKey, accountKey, StringComparison.Ordinal))
            {
                return accountKey;
            }

            LoadLocalStoreCore(accountKey);
            // After a failed load the key stays null, so every later call retries the read while
            // saves keep failing.
            _loadedAccountKey = _loadFailed ? null : accountKey;
            return accountKey;
        }

        private void LoadLocalStoreCore(string accountKey)
        {
            // Clears before reading, so a missing, null or unreadable file leaves an empty list.
            _notes.Clear();
            _loadFailed = false;
            string filePath = GetStoreFilePath(accountKey);
            // A missing file is a normal empty store: _loadFailed stays false and the first save
            // creates the file.
            if (File.Exists(filePath))
            {
                try
                {
                    var notes = JsonHelper.DeserializeObjectByString<List<NoteDto>>(File.ReadAllText(filePath), JsonOptions);
                    if (notes is not null)
                    {
                        foreach (var dto in notes)
                        {
                            // Entries whose security cannot be parsed are dropped, and they
                            // disappear from the file at the next save.
                            if (TryCreateNote(dto, out var note) && note is not null)
                            {
                                _notes.Add(note);
                            }
                        }
                        return;
                    }

                    // A JSON null yields no list; this case is only logged, the store counts as
                    // loaded and empty, and the next save replaces the file.
                    LogHelper.Quote.LogWarn("[LocalNoteService] Local store is invalid: " + filePath);
                }
                catch (JsonException ex)
                {
                    _loadFailed = true;
                    LogHelper.Quote.LogError($"[LocalNoteService] Read local store failed: {filePath}, {ex}");
                }
                catch (IOException ex)
                {
                    _loadFailed = true;
                    LogHelper.Quote.LogError($"[LocalNoteService] Read local store failed: {filePath}, {ex}");
                }
                catch (UnauthorizedAccessException ex)
                {
                    _loadFailed = true;
                    LogHelper.Quote.LogError($"[LocalNoteService] Read local store failed: {filePath}, {ex}");
                }
            }
        }

        private void SaveToLocalFileCore(string accountKey)
        {
            string filePath = GetStoreFilePath(accountKey);
            // Refuses to write after a failed load; the mutating callers catch this IOException,
            // roll back and rethrow.
            if (_loadFailed)
            {
                throw new IOException("Local store could not be read: " + filePath);
            }

            string? directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var notesToSave = _notes
                .Select(note => NoteDto.FromModel(note))
                .ToList();

            // Writes the full list to a sibling temp file first and then swaps it in, so a failed
            // write leaves the existing file untouched.
            string tempPath = filePath + ".tmp";
            File.WriteAllText(tempPath, JsonHelper.SerializeObjectByModel(notesToSave, JsonOptions));

            if (File.Exists(filePath))
            {
                // File.Replace needs an existing destination; passing null skips the backup copy.
                File.Replace(tempPath, filePath, null);
            }
            else
            {
                // First save for the account: the temp file is renamed into place.
                File.Move(tempPath, filePath);
            }
        }

        private IEnumerable<NoteDataModel> GetNotesCore(Security security)
        {
            if (Security.IsNullOrBad(security))
            {
                return Enumerable.Empty<NoteDataModel>();
            }

            // A lazy query over the live list, so callers must enumerate it while they hold the
            // semaphore.
            return _notes.Where(existing => existing.Security == security);
        }

        /// <summary>
        /// Builds one summary note: the base fields, content and times come from the newest note
        /// with non-blank content, and the title comes from the newest spare title; each falls back
        /// in that order to the newest note overall. Example: note A with content "x" updated at
        /// 10:00 and carrier B titled "T" updated at 11:00 give a copy of A with Title "T", Content
        /// "x", IsSpareTitle true and UpdatedTime 10:00.
        /// </summary>
        private NoteDataModel? GetLatestNoteCore(Security security)
        {
            List<NoteDataModel> notes = GetNotesCore(security).ToList();
            var latest = notes
                .OrderByDescending(note => note.UpdatedTime)
                .ThenByDescending(note => note.CreatedTime)
                .FirstOrDefault();
            if (latest is null)
            {
                return null;
            }

            var latestContent = notes
                .Where(note => !string.IsNullOrWhiteSpace(note.Content))
                .OrderByDescending(note => note.UpdatedTime)
                .ThenByDescending(note => note.CreatedTime)
                .FirstOrDefault();
            var latestTitle = GetLatestSpareTitleCore(security);
            // True if any note for the security has the flag, even one whose title is blank.
            bool hasSpareTitle = notes.Any(note => note.IsSpareTitle);

            NoteDataModel summary = (latestContent ?? latestTitle ?? latest).Copy();
            summary.Title = latestTitle?.Title ?? string.Empty;
            summary.Content = latestContent?.Content ?? string.Empty;
            summary.IsSpareTitle = hasSpareTitle;
            summary.UpdatedTime = latestContent?.UpdatedTime ?? latestTitle?.UpdatedTime ?? latest.UpdatedTime;
            summary.CreatedTime = latestContent?.CreatedTime ?? latestTitle?.CreatedTime ?? latest.CreatedTime;
            return summary;
        }

        private NoteDataModel? GetLatestSpareTitleCore(Security security)
        {
            return GetNotesCore(security)
                .Where(note => note.IsSpareTitle && !string.IsNullOrWhiteSpace(note.Title))
                .OrderByDescending(note => note.UpdatedTime)
                .ThenByDescending(note => note.CreatedTime)
                .FirstOrDefault();
        }

        private NoteDataModel? GetLatestSpareTitleCarrierCore(Security security)
        {
            return GetNotesCore(security)
                .Where(note => IsSpareTitleCarrier(note))
                .OrderByDescending(note => note.UpdatedTime)
                .ThenByDescending(note => note.CreatedTime)
                .FirstOrDefault();
        }

        /// <summary>
        /// A carrier holds only a title: the spare-title flag is set and the content is blank.
        /// </summary>
        private static bool IsSpareTitleCarrier(NoteDataModel note) =>
            note.IsSpareTitle && string.IsNullOrWhiteSpace(note.Content);

        private static string ResolveSecurityName(Security security)
        {
            string? name = CodeDBManager.GetSecurityName(security.Code.ToString(), security.Market);
            // Falls back to the code text when the catalog has no name.
            return string.IsNullOrWhiteSpace(name) ? security.Code.ToString() : name;
        }

        /// <summary>
        /// An entry with a blank id is given a fresh GUID, which reaches the file only when the
        /// store is next saved.
        /// </summary>
        private static bool TryCreateNote(NoteDto dto, out NoteDataModel? note)
        {
            note = null;
            if (!TryParseSecurity(dto.SecurityString, out var security))
            {
                return false;
            }

            note = new NoteDataModel
            {
                NoteId = string.IsNullOrWhiteSpace(dto.NoteId) ? Guid.NewGuid().ToString("D") : dto.NoteId,
                Security = security,
                SecurityName = dto.SecurityName,
                Title = dto.Title,
                IsSpareTitle = dto.IsSpareTitle,
                Content = dto.Content,
                CreatedTime = dto.CreatedTime,
                UpdatedTime = dto.UpdatedTime
            };
            return true;
        }

        private void NotifyNoteChanged(Security security)
        {
            // The list event fires for every change; the per-security event is skipped for null or
            // bad securities.
            NoteListChanged?.Invoke();
            if (!Security.IsNullOrBad(security))
            {
                NoteChanged?.Invoke(security);
            }
        }

        private static bool TryParseSecurity(string securityString, out Security security)
        {
            security = Security.BadSecurity;
            if (string.IsNullOrWhiteSpace(securityString))
            {
                return false;
            }

            try
            {
                security = new Security(securityString);
                // A security that is constructed but bad also counts as a failure.
                return !Security.IsNullOrBad(security);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogWarn("[LocalNoteService] Parse security failed: " + securityString + ", " + ex.Message);
                return false;
            }
        }

        private List<NoteDataModel> CloneNotesSnapshotCore() =>
            _notes.Select(note => note.Copy()).ToList();

        private void RestoreNotesSnapshotCore(List<NoteDataModel>? snapshot)
        {
            _notes.Clear();
            if (snapshot is null)
            {
                return;
            }

            // Adds fresh copies, so the restored list shares no note objects with the snapshot.
            _notes.AddRange(snapshot.Select(note => note.Copy()));
        }

        private static List<Security> NormalizeSecurities(IEnumerable<Security> securities) =>
            SecurityListNormalizer.NormalizeSecurities(securities);

        private sealed class NoteDto
        {
            public string NoteId { get; set; } = string.Empty;
            public string SecurityString { get; set; } = string.Empty;
            public string SecurityName { get; set; } = string.Empty;
            public string Title { get; set; } = string.Empty;
            /// <summary>
            /// Defaults to true, so stored entries that lack this field load as spare-titled notes.
            /// </summary>
            public bool IsSpareTitle { get; set; } = true;
            public string Content { get; set; } = string.Empty;
            public DateTime CreatedTime { get; set; }
            public DateTime UpdatedTime { get; set; }

            public static NoteDto FromModel(NoteDataModel note)
            {
                // The security is stored as its string form and parsed back by TryParseSecurity on
                // load.
                return new NoteDto
                {
                    NoteId = note.NoteId,
                    SecurityString = note.Security.ToString(),
                    SecurityName = note.SecurityName,
                    Title = note.Title,
                    IsSpareTitle = note.IsSpareTitle,
                    Content = note.Content,
                    CreatedTime = note.CreatedTime,
                    UpdatedTime = note.UpdatedTime
                };
            }
        }

        private static string GetStoreFilePath(string accountKey) =>
            AppPaths.GetNotePath(accountKey);

        /// <summary>
        /// Resolved on each call rather than cached, so the store follows the signed-in user.
        /// </summary>
        private static string GetCurrentAccountKey() =>
            CurrentUserStorageIdentity.Require(nameof(LocalNoteService));
    }
}
