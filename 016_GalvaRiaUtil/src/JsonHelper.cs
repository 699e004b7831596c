/*
 * Wraps System.Text.Json for parsing into nodes, (de)serializing, deep cloning, and saving or
 * reading JSON files. When no options are passed, serializing uses DefaultSerializerOptions and
 * deserializing uses DefaultDeserializerOptions. Most methods catch every exception and return
 * null, default or an empty string. The OrThrow methods and ParseDocument let exceptions reach the
 * caller. Saving first serializes the whole content, then takes a per-path semaphore and writes a
 * sibling ".tmp" file as UTF-8 without a byte order mark. Finally it swaps that file onto the
 * target. Sync and async saves share one lock table, so within a process they never write the same
 * path at once.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace GalvaRia.Util
{
    public static class JsonHelper
    {
        /// <summary>
        /// Passing false means no byte order mark is written, so saved files begin directly with
        /// JSON text.
        /// </summary>
        private static readonly UTF8Encoding Utf8WithoutBom =
            new(false);
        /// <summary>
        /// Holds one single-slot semaphore per full file path, used by both the sync and async
        /// savers. The comparer makes paths that differ only in letter case share one lock.
        /// </summary>
        private static readonly ConcurrentDictionary<
            string,
            SemaphoreSlim>
            FileWriteLocks = new(
                StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Evaluated on each access, so the options always come from
        /// IntelligentDataJsonProfile.Shared at the time of the call.
        /// </summary>
        public static JsonSerializerOptions DefaultSerializerOptions =>
            IntelligentDataJsonProfile.Shared.SerializerOptions;
        public static JsonSerializerOptions DefaultDeserializerOptions =>
            IntelligentDataJsonProfile.Shared.DeserializerOptions;
        public static JsonObject? ParseObject(string json)
        {
            try
            {
                if(string.IsNullOrEmpty(json))
                {
                    return null;
                }
                // A valid non-object root such as "[1]" makes AsObject throw, and the catch turns
                // that into null. The literal "null" parses to a null node and also yields null.
                return JsonNode.Parse(json)?.AsObject();
            }
            catch(Exception)
            {
                return null;
            }
        }
        public static JsonArray? ParseArray(string json)
        {
            try
            {
                if(string.IsNullOrEmpty(json))
                {
                    return null;
                }
                // Mirrors ParseObject: a non-array root, malformed text or "null" all give null.
                return JsonNode.Parse(json)?.AsArray();
            }
            catch(Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// On empty input or any failure this returns default(T). For value types that is a
        /// real-looking value such as 0, indistinguishable from a parsed 0.
        /// </summary>
        public static T? DeserializeObjectByString<T>(
            string json,
            JsonSerializerOptions? options = null)
        {
            try
            {
                if(string.IsNullOrEmpty(json))
                {
                    return default;
                }
                return JsonSerializer.Deserialize<T>(
                    json,
                    options ?? DefaultDeserializerOptions);
            }
            catch(Exception)
            {
                return default;
            }
        }
        public static object? DeserializeObjectByType(
            string json,
            Type targetType,
            JsonSerializerOptions? options = null)
        {
            try
            {
                if(string.IsNullOrEmpty(json))
                {
                    return null;
                }
                return JsonSerializer.Deserialize(
                    json,
                    targetType,
                    options ?? DefaultDeserializerOptions);
            }
            catch(Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Null input and serialization failure both produce an empty string, not the text "null".
        /// SerializeContentForSave handles that difference for file saves.
        /// </summary>
        public static string SerializeObjectByModel(
            object? value,
            JsonSerializerOptions? options = null)
        {
            try
            {
                if(value is null)
                {
                    return string.Empty;
                }
                return JsonSerializer.Serialize(
                    value,
                    options ?? DefaultSerializerOptions);
            }
            catch(Exception)
            {
                return string.Empty;
            }
        }
        public static string SerializeObjectByModelOrThrow(
            object? value,
            JsonSerializerOptions? options = null)
        {
            if(value is null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            return JsonSerializer.Serialize(
                value,
                options ?? DefaultSerializerOptions);
        }
        /// <summary>
        /// There is no null check here, so a null value serializes to the bytes of "null".
        /// Exceptions propagate.
        /// </summary>
        public static byte[] SerializeToUtf8BytesOrThrow<T>(
            T value,
            JsonSerializerOptions? options = null)
        {
            return JsonSerializer.SerializeToUtf8Bytes(
                value,
                options ?? DefaultSerializerOptions);
        }
        public static T? DeepClone<T>(
            T? value,
            JsonSerializerOptions? options = null)
        {
            try
            {
                if(value is null)
                {
                    return default;
                }
                // Any exception from the throwing variant, including its null-result
                // JsonException, becomes default here.
                return DeepCloneOrThrow(value, options);
            }
            catch(Exception)
            {
                return default;
            }
        }
        public static T DeepCloneOrThrow<T>(
            T value,
            JsonSerializerOptions? options = null)
        {
            if(value is null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            // Copies by a JSON round trip, so only what serialization writes and reads back under
            // the options reaches the copy. With no options, the write uses the serializer
            // defaults and the read uses the deserializer defaults.
            var json = SerializeObjectByModelOrThrow(value, options);

            var result =
                JsonSerializer.Deserialize<T>(
                    json,
                    options ?? DefaultDeserializerOptions);

            // A round trip that yields null, for example a type that serializes to "null", is
            // reported as a JsonException naming the type.
            return result ?? throw new JsonException(
                $"无法将 {typeof(T).FullName} 深拷贝为有效对象。");
        }
        public static void SaveJsonFile<T>(
            T? obj,
            string filePath,
            JsonSerializerOptions? options = null)
        {
            // Content is serialized before the file lock is taken. A serialization exception
            // therefore leaves the existing file unchanged and the lock untouched.
            SaveTextAtomically(
                filePath,
                SerializeContentForSave(obj, options));
        }
        public static void SaveJsonFileAllType(
            object? obj,
            string filePath,
            JsonSerializerOptions? options = null)
        {
            SaveTextAtomically(
                filePath,
                SerializeContentForSave(obj, options));
        }

        public static Task SaveJsonFileAsync<T>(
            T? obj,
            string filePath,
            JsonSerializerOptions? options = null,
            CancellationToken cancellationToken = default)
        {
            // This method is not async, so serialization runs during the call. A serialization
            // exception is thrown directly rather than through the returned task.
            return SaveTextAtomicallyAsync(
                filePath,
                SerializeContentForSave(obj, options),
                cancellationToken);
        }
        public static Task SaveJsonFileAllTypeAsync(
            object? obj,
            string filePath,
            JsonSerializerOptions? options = null,
            CancellationToken cancellationToken = default)
        {
            return SaveTextAtomicallyAsync(
                filePath,
                SerializeContentForSave(obj, options),
                cancellationToken);
        }
        public static T ReadJsonFileData<T>(
            string filePath,
            out bool success,
            JsonSerializerOptions? options = null) where T : new()
        {
            try
            {
                // Because of the new() constraint, every failure returns a fresh T. Callers must
                // check success to tell a missing, blank, unparsable or "null" file apart from
                // real data.
                if(!File.Exists(filePath))
                {
                    success = false;
                    return new();
                }
                var json = File.ReadAllText(
                    filePath,
                    Encoding.UTF8);
                if(string.IsNullOrWhiteSpace(json))
                {
                    success = false;
                    return new();
                }
                var result = JsonSerializer.Deserialize<T>(
                    json,
                    options ?? DefaultDeserializerOptions);
                if(result is null)
                {
                    success = false;
                    return new();
                }
                success = true;
                return result;
            }
            catch(Exception)
            {
                success = false;
                return new();
            }
        }
        public static bool TryReadJsonFileData<T>(
            string filePath,
            out T? value,
            JsonSerializerOptions? options = null)
        {
            value = default;
            try
            {
                if(!File.Exists(filePath))
                {
                    return false;
                }
                var json = File.ReadAllText(
                    filePath,
                    Encoding.UTF8);
                if(string.IsNullOrWhiteSpace(json))
                {
                    return false;
                }
                value = JsonSerializer.Deserialize<T>(
                    json,
                    options ?? DefaultDeserializerOptions);
                // A file containing just "null" deserializes to null and counts as failure.
                return value is not null;
            }
            catch(Exception)
            {
                value = default;
                return false;
            }
        }
        public static JsonElement DeserializeToElement(
            string json,
            JsonSerializerOptions? options = null)
        {
            try
            {
                if(string.IsNullOrEmpty(json))
                {
                    return default;
                }
                // Any failure returns the default element, whose ValueKind is Undefined. Check
                // ValueKind before reading values, since most getters throw on it.
                return JsonSerializer.Deserialize<JsonElement>(
                    json,
                    options ?? DefaultDeserializerOptions);
            }
            catch(Exception)
            {
                return default;
            }
        }
        public static JsonElement SerializeToElement<T>(
            T value,
            JsonSerializerOptions? options = null)
        {
            try
            {
                // A serialization failure likewise yields an Undefined element rather than an
                // exception.
                return JsonSerializer.SerializeToElement(
                    value,
                    options ?? DefaultSerializerOptions);
            }
            catch(Exception)
            {
                return default;
            }
        }
        public static JsonDocument ParseDocument(string json)
        {
            // There is no catch here, so malformed JSON throws. The returned JsonDocument is
            // IDisposable and the caller must dispose it.
            return JsonDocument.Parse(json);
        }
        /// <summary>
        /// A null value is written as the JSON literal "null" so the saved file stays valid JSON.
        /// Non-null values go through SerializeObjectByModelOrThrow, so a failed serialization
        /// throws to the caller and the saved file is left as it was.
        /// </summary>
        private static string SerializeContentForSave(
            object? value,
            JsonSerializerOptions? options)
        {
            return value is null
                ? JsonSerializer.Serialize(value, options ?? DefaultSerializerOptions)
                : SerializeObjectByModelOrThrow(value, options);
        }
        private static void SaveTextAtomically(
            string filePath,
            string content)
        {
            // Normalizing to a full path makes a relative and an absolute spelling of the same
            // file map to one lock key.
            var normalizedPath = Path.GetFullPath(filePath);
            var semaphore = FileWriteLocks.GetOrAdd(
                normalizedPath,
                _ => new(1, 1));
            // This blocking wait only orders writers inside this process; other processes are not
            // covered by the lock.
            semaphore.Wait();
            try
            {
                // GetDirectoryName returns null for a root path, and the fallback keeps that case
                // out of CreateDirectory.
                var directoryPath = Path.GetDirectoryName(
                    normalizedPath) ?? string.Empty;
                if(!string.IsNullOrWhiteSpace(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }
                // The temp file sits beside the target, so the later replace or move stays in one
                // directory. Holding the lock keeps two in-process writers of the same path from
                // sharing this temp file.
                var tempFilePath = normalizedPath + ".tmp";
                File.WriteAllText(
                    tempFilePath,
                    content,
                    Utf8WithoutBom);
                ReplaceWithTempFile(
                    normalizedPath,
                    tempFilePath);
            }
            finally
            {
                // Releasing in finally keeps an I/O exception from leaving the path locked for
                // every later save.
                semaphore.Release();
            }
        }
        private static async Task SaveTextAtomicallyAsync(
            string filePath,
            string content,
            CancellationToken cancellationToken)
        {
            var normalizedPath = Path.GetFullPath(filePath);
            var semaphore = FileWriteLocks.GetOrAdd(
                normalizedPath,
                _ => new(1, 1));
            // The wait sits before the try, so a cancellation while waiting throws without ever
            // holding the semaphore and without a matching Release.
            await semaphore.WaitAsync(
                cancellationToken).ConfigureAwait(false);
            try
            {
                var directoryPath = Path.GetDirectoryName(
                    normalizedPath) ?? string.Empty;
                if(!string.IsNullOrWhiteSpace(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }
                var tempFilePath = normalizedPath + ".tmp";
                // If cancelled mid-write, only the temp file may be partial, because the target is
                // not touched until ReplaceWithTempFile runs.
                await File.WriteAllTextAsync(
                    tempFilePath,
                    content,
                    Utf8WithoutBom,
                    cancellationToken).ConfigureAwait(false);
                // The swap itself is synchronous and does not observe the cancellation token.
                ReplaceWithTempFile(
                    normalizedPath,
                    tempFilePath);
            }
            finally
            {
                semaphore.Release();
            }
        }
        private static void ReplaceWithTempFile(
            string filePath,
            string tempFilePath)
        {
            try
            {
                // File.Replace needs an existing destination. With a null backup path it puts the
                // temp file's content in place of the target and removes the temp file.
                if(File.Exists(filePath))
                {
                    File.Replace(
                        tempFilePath,
                        filePath,
                        null);
                    return;
                }
                // When there is no target yet, a plain move of the temp file creates it.
                File.Move(
                    tempFilePath,
                    filePath);
            }
            catch
            {
                // If replace or move fails for any reason, the target is deleted and the temp file
                // moved in its place. An exception from this second attempt propagates to the
                // saver.
                if(File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                File.Move(
                    tempFilePath,
                    filePath);
            }
        }
    }
}
