/*
 * Handles XML file and string input and output for XDocument, XElement and XmlSerializer types.
 * Every public method runs through Execute, which logs a failure to an optional callback and to
 * Trace before rethrowing. Every write goes through ToXmlStringCore, which clones the document,
 * adds a UTF-8 declaration when absent and renders it without BOM. SaveTextAtomically then writes
 * a temp file beside the target and swaps it in under a per-path lock, retrying a bounded number
 * of times. Serializers are cached per type in a shared concurrent dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace GalvaRia.Util
{
    /// <summary>
    /// XML 文件读写统一工具类。
    /// 约定：
    /// 1. 文件读写统一使用 UTF-8；
    /// 2. XDocument 保存时使用相同的 XmlWriterSettings，确保不会写成 UTF-16；
    /// 3. 保存会自动创建父目录；
    /// 4. XDocument / XElement / POCO 三种物化不再重复维护一套。
    /// </summary>
    public static class XmlFileHelper
    {
        /// <summary>
        /// Total tries of the temp-file swap; the last one may fall back to an overwriting move.
        /// </summary>
        private const int AtomicSaveMaxAttemptCount = 4;
        private const int AtomicSaveRetryDelayMilliseconds = 30;

        /// <summary>
        /// Used both as the writer encoding and to decode the rendered bytes back into a string.
        /// </summary>
        private static readonly Encoding Utf8WithoutBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        private static readonly ConcurrentDictionary<Type, XmlSerializer> SerializerCache = new();
        /// <summary>
        /// Keys compare case-insensitively, so "A.xml" and "a.xml" share one lock.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> FileWriteLocks = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Written with Interlocked.Exchange and read with Volatile.Read, so a logger set on one
        /// thread is seen by others.
        /// </summary>
        private static Action<string>? _errorLogger;

        /// <summary>
        /// 配置底层错误日志输出。调用方可以用它把 XML 读写失败接到应用自己的日志系统。
        /// 传入 null 会清空当前输出，只保留异常抛出行为。
        /// </summary>
        public static void ConfigureErrorLogger(Action<string>? errorLogger)
        {
            // The detail records only whether a logger was supplied, not the delegate itself.
            Execute(
                nameof(ConfigureErrorLogger),
                () => Interlocked.Exchange(ref _errorLogger, errorLogger),
                $"hasLogger={errorLogger != null}");
        }

        public static XDocument LoadDocument(string filePath, LoadOptions loadOptions = LoadOptions.None)
        {
            // Reading is left to XDocument.Load's own encoding detection; only writes are forced
            // to UTF-8.
            return Execute(
                nameof(LoadDocument),
                () => LoadDocumentCore(filePath, loadOptions),
                DescribeFilePath(filePath));
        }

        public static XDocument LoadDocumentByPath(string directoryPath, string fileName, LoadOptions loadOptions = LoadOptions.None)
        {
            // The path is built inside the lambda, so blank directory or file name errors are also
            // logged by Execute.
            return Execute(
                nameof(LoadDocumentByPath),
                () => LoadDocumentCore(BuildXmlFilePath(directoryPath, fileName), loadOptions),
                CombineDetails(DescribeDirectory(directoryPath), DescribeFileName(fileName)));
        }

        public static XDocument LoadOrCreateDocument(
            string filePath,
            Func<XDocument> documentFactory,
            bool saveIfMissing = true,
            LoadOptions loadOptions = LoadOptions.None)
        {
            return Execute(
                nameof(LoadOrCreateDocument),
                () =>
                {
                    ValidateFilePath(filePath);
                    if (documentFactory == null)
                        throw new ArgumentNullException(nameof(documentFactory));

                    // An existing file is loaded as is; the factory is not called and
                    // saveIfMissing has no effect.
                    if (File.Exists(filePath))
                        return XDocument.Load(filePath, loadOptions);

                    // A factory returning null is reported as ArgumentNullException for
                    // "document".
                    var document = documentFactory() ?? throw new ArgumentNullException("document");
                    // Always saved indented. The caller gets the factory's own document, not the
                    // clone that is written, so it may lack the declaration added on save.
                    if (saveIfMissing)
                        SaveDocumentCore(filePath, document, indent: true);

                    return document;
                },
                CombineDetails(DescribeFilePath(filePath), $"saveIfMissing={saveIfMissing}"));
        }

        public static XElement LoadRootElement(string filePath, LoadOptions loadOptions = LoadOptions.None)
        {
            return Execute(
                nameof(LoadRootElement),
                () => LoadDocumentCore(filePath, loadOptions).Root ?? throw new InvalidDataException("XML 根节点为空: " + filePath),
                DescribeFilePath(filePath));
        }

        public static XDocument ParseDocument(string xmlContent, LoadOptions loadOptions = LoadOptions.None)
        {
            return Execute(
                nameof(ParseDocument),
                () =>
                {
                    // Null, empty or whitespace-only text is rejected before parsing.
                    ValidateXmlContent(xmlContent);
                    return XDocument.Parse(xmlContent, loadOptions);
                },
                DescribeContentLength(xmlContent));
        }

        public static XElement ParseElement(string xmlContent, LoadOptions loadOptions = LoadOptions.None)
        {
            return Execute(
                nameof(ParseElement),
                () =>
                {
                    ValidateXmlContent(xmlContent);
                    return XElement.Parse(xmlContent, loadOptions);
                },
                DescribeContentLength(xmlContent));
        }

        public static void SaveDocument(string filePath, XDocument document, bool indent = true)
        {
            Execute(
                nameof(SaveDocument),
                () =>
                {
                    ValidateFilePath(filePath);
                    if (document == null)
                        throw new ArgumentNullException(nameof(document));

                    SaveDocumentCore(filePath, document, indent);
                },
                CombineDetails(DescribeFilePath(filePath), $"indent={indent}"));
        }

        public static void SaveDocumentByPath(
            string directoryPath,
            string fileName,
            XDocument document,
            bool indent = true)
        {
            Execute(
                nameof(SaveDocumentByPath),
                () => SaveDocumentCore(BuildXmlFilePath(directoryPath, fileName), document, indent),
                CombineDetails(DescribeDirectory(directoryPath), DescribeFileName(fileName), $"indent={indent}"));
        }

        public static void SaveElement(string filePath, XElement rootElement, bool indent = true)
        {
            Execute(
                nameof(SaveElement),
                () =>
                {
                    if (rootElement == null)
                        throw new ArgumentNullException(nameof(rootElement));

                    // Copies the element, so the caller's element is not attached to the new
                    // document; the copy becomes its root.
                    var document = new XDocument(new XElement(rootElement));
                    SaveDocumentCore(filePath, document, indent);
                },
                CombineDetails(DescribeFilePath(filePath), $"indent={indent}"));
        }

        public static string ToXmlString(XDocument document, bool indent = true)
        {
            return Execute(
                nameof(ToXmlString),
                () =>
                {
                    if (document == null)
                        throw new ArgumentNullException(nameof(document));

                    // The result always starts with an XML declaration because
                    // CreateWriterSettings never omits it.
                    return ToXmlStringCore(document, indent);
                },
                $"indent={indent}");
        }

        public static string SerializeToXml<T>(T value, bool indent = true)
        {
            return Execute(
                nameof(SerializeToXml),
                () => ToXmlStringCore(SerializeToDocumentCore(value), indent),
                CombineDetails(DescribeTargetType<T>(), $"indent={indent}"));
        }

        public static XDocument SerializeToDocument<T>(T value)
        {
            return Execute(
                nameof(SerializeToDocument),
                () => SerializeToDocumentCore(value),
                DescribeTargetType<T>());
        }

        public static XElement SerializeToElement<T>(T value)
        {
            return Execute(
                nameof(SerializeToElement),
                () => SerializeToDocumentCore(value).Root ?? throw new InvalidDataException("序列化结果缺少根节点。"),
                DescribeTargetType<T>());
        }

        public static void SerializeToFile<T>(string filePath, T value, bool indent = true)
        {
            Execute(
                nameof(SerializeToFile),
                () => SaveDocumentCore(filePath, SerializeToDocumentCore(value), indent),
                CombineDetails(DescribeFilePath(filePath), DescribeTargetType<T>(), $"indent={indent}"));
        }

        public static void SerializeToPath<T>(
            string directoryPath,
            string fileName,
            T value,
            bool indent = true)
        {
            Execute(
                nameof(SerializeToPath),
                () => SaveDocumentCore(BuildXmlFilePath(directoryPath, fileName), SerializeToDocumentCore(value), indent),
                CombineDetails(DescribeDirectory(directoryPath), DescribeFileName(fileName), DescribeTargetType<T>(), $"indent={indent}"));
        }

        public static T DeserializeFromFile<T>(string filePath)
        {
            return Execute(
                nameof(DeserializeFromFile),
                () => DeserializeFromFileCore<T>(filePath),
                CombineDetails(DescribeFilePath(filePath), DescribeTargetType<T>()));
        }

        public static T DeserializeFromPath<T>(string directoryPath, string fileName)
        {
            return Execute(
                nameof(DeserializeFromPath),
                () => DeserializeFromFileCore<T>(BuildXmlFilePath(directoryPath, fileName)),
                CombineDetails(DescribeDirectory(directoryPath), DescribeFileName(fileName), DescribeTargetType<T>()));
        }

        public static T DeserializeFromXml<T>(string xmlContent)
        {
            return Execute(
                nameof(DeserializeFromXml),
                () =>
                {
                    ValidateXmlContent(xmlContent);

                    // Characters are read directly from the string, so an encoding named in the
                    // text's declaration plays no part in decoding.
                    using var stringReader = new StringReader(xmlContent);
                    using var xmlReader = XmlReader.Create(stringReader);
                    // The serializer is looked up by T, and a null result is turned into
                    // InvalidDataException by DeserializeFromValue.
                    return DeserializeFromValue<T>(GetSerializer(typeof(T)).Deserialize(xmlReader));
                },
                CombineDetails(DescribeTargetType<T>(), DescribeContentLength(xmlContent)));
        }

        private static T DeserializeFromStream<T>(Stream stream)
        {
            return DeserializeFromValue<T>(GetSerializer(typeof(T)).Deserialize(stream));
        }

        private static XDocument LoadDocumentCore(string filePath, LoadOptions loadOptions)
        {
            ValidateFilePath(filePath);
            return XDocument.Load(filePath, loadOptions);
        }

        private static void SaveDocumentCore(string filePath, XDocument document, bool indent)
        {
            ValidateFilePath(filePath);
            if (document == null)
                throw new ArgumentNullException(nameof(document));

            // The whole document is rendered before any file work starts.
            var xml = ToXmlStringCore(document, indent);
            SaveTextAtomically(filePath, xml);
        }

        private static string ToXmlStringCore(XDocument document, bool indent)
        {
            if (document == null)
                throw new ArgumentNullException(nameof(document));

            // Working on a clone means adding a declaration never changes the caller's document.
            var preparedDocument = PrepareDocumentForWrite(document);

            using var memoryStream = new MemoryStream();
            using (var xmlWriter = XmlWriter.Create(memoryStream, CreateWriterSettings(indent)))
            {
                preparedDocument.Save(xmlWriter);
            }

            // Decoding with the same BOM-less encoding the writer used keeps a leading BOM
            // character out of the string.
            return Utf8WithoutBom.GetString(memoryStream.ToArray());
        }

        /// <summary>
        /// Uses the value's runtime type, so a derived instance passed as a base T produces the
        /// derived type's XML, while deserialization always uses T.
        /// </summary>
        private static XDocument SerializeToDocumentCore<T>(T value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            using var memoryStream = new MemoryStream();
            using (var xmlWriter = XmlWriter.Create(memoryStream, CreateWriterSettings(indent: true)))
            {
                GetSerializer(value.GetType()).Serialize(xmlWriter, value);
            }

            // Rewinds the stream; otherwise XDocument.Load would start at the end and find no
            // content.
            memoryStream.Position = 0;
            return XDocument.Load(memoryStream, LoadOptions.None);
        }

        private static T DeserializeFromFileCore<T>(string filePath)
        {
            ValidateFilePath(filePath);
            using var fileStream = File.OpenRead(filePath);
            return DeserializeFromStream<T>(fileStream);
        }

        private static XmlSerializer GetSerializer(Type type)
        {
            // When threads race, GetOrAdd may build more than one serializer, but only one is
            // stored and handed to every caller.
            return SerializerCache.GetOrAdd(type, currentType => new XmlSerializer(currentType));
        }

        /// <summary>
        /// Both parts must be non-blank. ".xml" is appended only when the name has no extension:
        /// "settings" becomes "settings.xml", while "settings.json" is kept.
        /// </summary>
        private static string BuildXmlFilePath(string directoryPath, string fileName)
        {
            if (string.IsNullOrWhiteSpace(directoryPath))
                throw new ArgumentException("XML 目录路径不能为空。", nameof(directoryPath));
            if (string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentException("XML 文件名不能为空。", nameof(fileName));

            var normalizedFileName = Path.HasExtension(fileName) ? fileName : fileName + ".xml";
            return Path.Combine(directoryPath, normalizedFileName);
        }

        /// <summary>
        /// Only blankness is checked; invalid characters or missing folders surface from the file
        /// APIs.
        /// </summary>
        private static void ValidateFilePath(string? filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("XML 文件路径不能为空。", nameof(filePath));
        }

        private static void ValidateXmlContent(string? xmlContent)
        {
            if (string.IsNullOrWhiteSpace(xmlContent))
                throw new ArgumentException("XML/JSON 文本不能为空。", nameof(xmlContent));
        }

        /// <summary>
        /// The copy keeps any existing declaration unchanged; only a missing one is filled with
        /// version 1.0 and encoding "utf-8".
        /// </summary>
        private static XDocument PrepareDocumentForWrite(XDocument document)
        {
            var clonedDocument = new XDocument(document);
            if (clonedDocument.Declaration == null)
            {
                clonedDocument.Declaration = new XDeclaration(
                    version: "1.0",
                    encoding: Utf8WithoutBom.WebName,
                    standalone: null);
            }

            return clonedDocument;
        }

        /// <summary>
        /// Entitize writes line-break characters as character references, so reading the file back
        /// does not normalize them.
        /// </summary>
        private static XmlWriterSettings CreateWriterSettings(bool indent)
        {
            return new XmlWriterSettings
            {
                Encoding = Utf8WithoutBom,
                Indent = indent,
                OmitXmlDeclaration = false,
                NewLineHandling = NewLineHandling.Entitize
            };
        }

        /// <summary>
        /// On any exception, logs the operation name, detail and exception, then rethrows with
        /// "throw;", so the caller gets the original exception and stack trace.
        /// </summary>
        private static T Execute<T>(string operation, Func<T> action, string? detail = null)
        {
            try
            {
                return action();
            }
            catch (Exception ex)
            {
                LogOperationFailure(operation, detail, ex);
                throw;
            }
        }

        private static void Execute(string operation, Action action, string? detail = null)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                LogOperationFailure(operation, detail, ex);
                throw;
            }
        }

        private static void SaveTextAtomically(string filePath, string content)
        {
            // A full path lets relative and absolute spellings of one file share a lock and a temp
            // folder.
            var normalizedPath = Path.GetFullPath(filePath);
            var fileWriteLock = FileWriteLocks.GetOrAdd(normalizedPath, static _ => new object());

            // Serializes saves of one file within this process, so two writers never race on the
            // swap.
            lock (fileWriteLock)
            {
                var directoryPath = Path.GetDirectoryName(normalizedPath) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(directoryPath))
                    Directory.CreateDirectory(directoryPath);

                // The temp file sits in the target's own folder, keeping Replace/Move on one
                // volume; the 32-digit GUID keeps concurrent temp names unique, e.g.
                // "config.xml.<guid>.tmp".
                var tempFilePath = Path.Combine(
                    directoryPath,
                    $"{Path.GetFileName(normalizedPath)}.{Guid.NewGuid():N}.tmp");

                // The full content is on disk before the target is touched, so a failed write
                // leaves the target as it was.
                File.WriteAllText(tempFilePath, content, Utf8WithoutBom);

                try
                {
                    ReplaceWithTempFile(normalizedPath, tempFilePath);
                }
                finally
                {
                    // After a successful swap the temp file is gone; this removes a leftover after
                    // a failure, and delete errors are ignored so the original exception
                    // propagates.
                    if (File.Exists(tempFilePath))
                    {
                        try
                        {
                            File.Delete(tempFilePath);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only an IOException or UnauthorizedAccessException on attempts 1 to 3 leads to a retry;
        /// any other exception, or a failure on attempt 4, propagates.
        /// </summary>
        private static void ReplaceWithTempFile(string normalizedPath, string tempFilePath)
        {
            for (var attempt = 1; attempt <= AtomicSaveMaxAttemptCount; attempt++)
            {
                try
                {
                    // Only the last attempt enables the overwrite fallback in
                    // ReplaceWithTempFileCore.
                    ReplaceWithTempFileCore(normalizedPath, tempFilePath, attempt == AtomicSaveMaxAttemptCount);
                    return;
                }
                catch (Exception ex) when (IsRecoverableAtomicSaveException(ex) && attempt < AtomicSaveMaxAttemptCount)
                {
                    // Linear backoff: waits of 30, 60 and 90 ms after attempts 1, 2 and 3, 180 ms
                    // in all.
                    Thread.Sleep(TimeSpan.FromMilliseconds(AtomicSaveRetryDelayMilliseconds * attempt));
                }
            }
        }

        private static void ReplaceWithTempFileCore(string normalizedPath, string tempFilePath, bool allowOverwriteFallback)
        {
            try
            {
                // Replace needs an existing destination; a new file is simply moved into place.
                if (File.Exists(normalizedPath))
                {
                    // Clearing the read-only flag first lets Replace overwrite the target.
                    TryClearReadOnlyAttribute(normalizedPath);
                    File.Replace(tempFilePath, normalizedPath, destinationBackupFileName: null, ignoreMetadataErrors: true);
                }
                else
                {
                    File.Move(tempFilePath, normalizedPath);
                }
            }
            catch (FileNotFoundException)
            {
                // Handles the target vanishing between the Exists check and Replace; this catch
                // must stay first because FileNotFoundException is itself an IOException.
                File.Move(tempFilePath, normalizedPath);
            }
            catch (Exception ex) when (allowOverwriteFallback &&
                                      IsRecoverableAtomicSaveException(ex) &&
                                      File.Exists(tempFilePath))
            {
                // Reached only on the final attempt, and only while the temp file still exists;
                // the plain overwriting move then takes the place of Replace.
                TryClearReadOnlyAttribute(normalizedPath);
                File.Move(tempFilePath, normalizedPath, overwrite: true);
            }
        }

        private static bool IsRecoverableAtomicSaveException(Exception ex)
        {
            return ex is IOException or UnauthorizedAccessException;
        }

        private static void TryClearReadOnlyAttribute(string filePath)
        {
            if (!File.Exists(filePath))
                return;

            var attributes = File.GetAttributes(filePath);
            if ((attributes & FileAttributes.ReadOnly) == 0)
                return;

            // Masks off only ReadOnly, so other attributes are kept.
            File.SetAttributes(filePath, attributes & ~FileAttributes.ReadOnly);
        }

        private static string DescribeFilePath(string? filePath)
        {
            return $"filePath={filePath}";
        }

        private static string DescribeDirectory(string? directoryPath)
        {
            return $"directoryPath={directoryPath}";
        }

        private static string DescribeFileName(string? fileName)
        {
            return $"fileName={fileName}";
        }

        private static string DescribeContentLength(string? content)
        {
            // Logs the length instead of the text, and 0 for null.
            return $"contentLength={(content?.Length ?? 0)}";
        }

        private static string DescribeTargetType<T>()
        {
            return $"targetType={typeof(T).FullName}";
        }

        private static string CombineDetails(params string[] details)
        {
            // Blank entries are dropped; ("filePath=a.xml", "indent=True") gives "filePath=a.xml,
            // indent=True".
            return string.Join(", ", details.Where(detail => !string.IsNullOrWhiteSpace(detail)));
        }

        private static void LogOperationFailure(string operation, string? detail, Exception ex)
        {
            var suffix = string.IsNullOrWhiteSpace(detail) ? string.Empty : " (" + detail + ")";
            // The text is the full exception via ToString, e.g. "[XmlFileHelper] SaveDocument
            // failed (filePath=a.xml, indent=True): System.IO.IOException: ...".
            var message = $"[XmlFileHelper] {operation} failed{suffix}: {ex}";

            var errorLogger = Volatile.Read(ref _errorLogger);
            if (errorLogger != null)
            {
                try
                {
                    // Logger exceptions are swallowed, so they cannot replace the exception that
                    // Execute rethrows.
                    errorLogger(message);
                }
                catch
                {
                }
            }

            try
            {
                // Written to Trace whether or not a logger is configured.
                Trace.TraceError(message);
            }
            catch
            {
            }
        }

        private static T DeserializeFromValue<T>(object? obj)
        {
            // A null result never matches this pattern, so a null deserialization throws even when
            // T is a reference type.
            if (obj is T typedValue)
                return typedValue;

            throw new InvalidDataException("XML 无法反序列化为目标类型 " + typeof(T).FullName + "。");
        }

    }
}
