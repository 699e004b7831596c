/*
 * Loads and saves one TConfig as a JSON object in a per-user file. The file path is resolved once,
 * on first use, from an identity and a path resolver. Load falls back to a normalized default when
 * the file is missing or can't be parsed or deserialized, and it keeps the raw JSON it read. Save
 * merges the newly serialized object into that kept JSON, so keys the model no longer has survive,
 * then writes and keeps the merged result. One lock guards all file access and the kept JSON.
 * Subclasses hook default creation, normalization and invalid-JSON handling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;

namespace GalvaRia.ServiceBase.Configuration;

public class UserJsonConfigPersister<TConfig> : IConfigPersister
    where TConfig : class
{
    /// <summary>
    /// Only used in the empty-path error message; the path itself comes from _filePathResolver.
    /// </summary>
    private readonly string _fileName;
    private readonly Func<string> _identityResolver;
    private readonly Func<string, string> _filePathResolver;
    private readonly Func<TConfig>? _defaultFactory;
    private readonly object _syncRoot = new();

    /// <summary>
    /// Kept after the first successful resolution, so a later change of identity does not move this
    /// instance's file.
    /// </summary>
    private string? _filePath;
    /// <summary>
    /// Last JSON object read from or written to the file. _preservedJsonLoaded records that the
    /// attempt was made, so null with the flag set means there is nothing to keep.
    /// </summary>
    private JsonObject? _preservedJson;
    private bool _preservedJsonLoaded;

    public UserJsonConfigPersister(
        string fileName,
        Func<string, string> filePathResolver,
        Func<TConfig>? defaultFactory = null)
        : this(
            fileName,
            ResolveDefaultIdentity,
            filePathResolver,
            defaultFactory)
    {
    }

    public UserJsonConfigPersister(
        string fileName,
        Func<string> identityResolver,
        Func<string, string> filePathResolver,
        Func<TConfig>? defaultFactory = null)
    {
        _fileName = string.IsNullOrWhiteSpace(fileName)
            ? throw new ArgumentException("Config file name is required.", nameof(fileName))
            : fileName;
        _identityResolver = identityResolver ??
            throw new ArgumentNullException(nameof(identityResolver));
        _filePathResolver = filePathResolver ??
            throw new ArgumentNullException(nameof(filePathResolver));
        _defaultFactory = defaultFactory;
    }

    public Type ConfigType => typeof(TConfig);

    public string FilePath
    {
        get
        {
            lock (_syncRoot)
            {
                return GetOrCreateFilePath();
            }
        }
    }

    public object Load()
    {
        lock (_syncRoot)
        {
            string path = GetOrCreateFilePath();

            if (!File.Exists(path))
            {
                // A missing file leaves nothing to preserve. Setting the flag stops Save from
                // reading the file later.
                _preservedJson = null;
                _preservedJsonLoaded = true;
                return CreateNormalizedDefault();
            }

            string json = File.ReadAllText(path);
            JsonObject? source = JsonHelper.ParseObject(json);

            // A null parse result sends the load to the default and clears the preserved JSON.
            if (source == null)
            {
                return LoadFallbackOnInvalidJson("parse", path);
            }

            TConfig? config = JsonHelper.DeserializeObjectByString<TConfig>(json);

            if (config == null)
            {
                return LoadFallbackOnInvalidJson("deserialize", path);
            }

            // The copy is taken before NormalizeAfterLoad receives source, so a hook that edits
            // source does not change what Save later merges into.
            _preservedJson = source.DeepClone() as JsonObject;
            _preservedJsonLoaded = true;

            NormalizeAfterLoad(config, source);
            return config;
        }
    }

    public void Save(object config)
    {
        if (config is not TConfig typedConfig)
        {
            throw new ArgumentException(
                $"Persister for '{typeof(TConfig).Name}' cannot save '{config?.GetType().Name ?? "null"}'.",
                nameof(config));
        }

        lock (_syncRoot)
        {
            // NormalizeBeforeSave runs on the caller's object itself, before serialization.
            NormalizeBeforeSave(typedConfig);

            string path = GetOrCreateFilePath();
            // If Save runs before any Load, the existing file is read now so its extra keys are
            // still preserved.
            EnsurePreservedJsonLoaded(path);

            string serialized = JsonHelper.SerializeObjectByModelOrThrow(
                typedConfig,
                null);

            JsonObject source = JsonHelper.ParseObject(serialized) ??
                throw new InvalidOperationException(
                    "Serialized '" + typeof(TConfig).Name + "' is not a JSON object.");

            // The merge writes into a clone. If writing the file throws, _preservedJson is left as
            // it was.
            JsonObject output = _preservedJson == null
                ? source
                : MergeObjects((JsonObject)_preservedJson.DeepClone(), source);

            JsonHelper.SaveJsonFileAllType(output, path);

            // The written JSON becomes the baseline for the next Save's merge.
            _preservedJson = output.DeepClone() as JsonObject;
            _preservedJsonLoaded = true;
        }
    }

    /// <summary>
    /// Uses the supplied factory when one was given; otherwise Activator needs a public
    /// parameterless constructor on TConfig and throws without one.
    /// </summary>
    protected virtual TConfig CreateDefault()
    {
        if (_defaultFactory != null)
            return _defaultFactory();

        return Activator.CreateInstance<TConfig>();
    }

    /// <summary>
    /// Defaulted loads pass an empty JsonObject as source, which looks the same as a file
    /// containing {}.
    /// </summary>
    protected virtual void NormalizeAfterLoad(TConfig config, JsonObject source)
    {
    }

    protected virtual void NormalizeBeforeSave(TConfig config)
    {
    }

    protected virtual void OnInvalidJson(string filePath)
    {
    }

    private object LoadFallbackOnInvalidJson(string stage, string filePath)
    {
        LogInvalidJson(stage);
        OnInvalidJson(filePath);
        _preservedJson = null;
        _preservedJsonLoaded = true;
        return CreateNormalizedDefault();
    }

    private TConfig CreateNormalizedDefault()
    {
        TConfig config = CreateDefault();
        NormalizeAfterLoad(config, new JsonObject());
        return config;
    }

    /// <summary>
    /// Used by the shorter constructor. It runs on first path resolution, not at construction, so a
    /// persister can be built before a user is known.
    /// </summary>
    private static string ResolveDefaultIdentity()
    {
        if (UserStorageIdentity.TryResolve(out string identity))
            return identity;

        throw new InvalidOperationException(
            typeof(TConfig).Name +
            ": current user storage identity is not initialized.");
    }

    /// <summary>
    /// Every caller holds _syncRoot. The identity is trimmed before it reaches the path resolver.
    /// </summary>
    private string GetOrCreateFilePath()
    {
        if (_filePath != null)
            return _filePath;

        string identity = _identityResolver();

        if (string.IsNullOrWhiteSpace(identity))
        {
            throw new InvalidOperationException(
                GetType().Name +
                ": current user storage identity is not initialized.");
        }

        string path = _filePathResolver(identity.Trim());

        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException(
                GetType().Name +
                ": file path resolver returned an empty path for '" +
                _fileName + "'.");
        }

        _filePath = path;
        return _filePath;
    }

    /// <summary>
    /// Reads the file at most once per instance. An unparsable file is logged and leaves
    /// _preservedJson null, so Save then writes only the serialized model.
    /// </summary>
    private void EnsurePreservedJsonLoaded(string filePath)
    {
        if (_preservedJsonLoaded)
            return;

        if (!File.Exists(filePath))
        {
            _preservedJsonLoaded = true;
            return;
        }

        string json = File.ReadAllText(filePath);
        _preservedJson = JsonHelper.ParseObject(json);

        if (_preservedJson == null)
            LogInvalidJson("save-merge");

        _preservedJsonLoaded = true;
    }

    /// <summary>
    /// 把当前配置序列化得到的 JSON 对象按同名属性（忽略大小写）递归合并到旧配置 JSON 对象上。
    /// 这样可以保留当前模型中不存在的旧字段，避免直接保存时旧键被整体丢弃。
    /// </summary>
    private static JsonObject MergeObjects(JsonObject target, JsonObject source)
    {
        foreach (KeyValuePair<string, JsonNode?> property in source)
        {
            string propertyName = property.Key;
            JsonNode? incomingNode = property.Value;
            string outputName = FindPropertyNameIgnoreCase(target, propertyName) ??
                                propertyName;

            if (incomingNode is JsonObject incomingObject &&
                target[outputName] is JsonObject targetObject)
            {
                MergeObjects(targetObject, incomingObject);
                continue;
            }

            target[outputName] = incomingNode?.DeepClone();
        }

        return target;
    }

    /// <summary>
    /// Linear scan. If the old JSON holds several spellings of a key, the first match found is
    /// used.
    /// </summary>
    private static string? FindPropertyNameIgnoreCase(
        JsonObject source,
        string propertyName)
    {
        foreach (KeyValuePair<string, JsonNode?> property in source)
        {
            if (string.Equals(
                    property.Key,
                    propertyName,
                    StringComparison.OrdinalIgnoreCase))
            {
                return property.Key;
            }
        }

        return null;
    }

    private void LogInvalidJson(string stage)
    {
        GalvaRia.Logging.LogHelper.Trade.LogError(
            "[" + GetType().Name + "] Invalid config JSON; defaults will be used. stage=" + stage);
    }
}
