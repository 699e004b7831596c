/*
 * Stores a TConfig whose content is one list property as a bare JSON array of TItem in a per-user
 * file. The constructor finds that property by name through reflection and checks that it can take
 * a List<TItem>. Load deserializes the array into a fresh default TConfig and assigns it. Save
 * writes only that property's value. The file path is resolved once, on first use, and all file
 * access happens under one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;

namespace GalvaRia.ServiceBase.Configuration;

public class UserJsonRootArrayConfigPersister<TConfig, TItem> : IConfigPersister
    where TConfig : class, new()
{
    private readonly string _fileName;
    private readonly Func<string> _identityResolver;
    private readonly Func<string, string> _filePathResolver;
    /// <summary>
    /// A public instance property with a public setter whose type can hold a List&lt;TItem&gt;,
    /// such as List&lt;TItem&gt;, IList&lt;TItem&gt; or IEnumerable&lt;TItem&gt;.
    /// </summary>
    private readonly PropertyInfo _collectionProperty;
    private readonly JsonSerializerOptions? _serializerOptions;
    private readonly object _syncRoot = new();

    private string? _filePath;

    public UserJsonRootArrayConfigPersister(
        string fileName,
        string collectionPropertyName,
        Func<string, string> filePathResolver,
        JsonSerializerOptions? serializerOptions = null)
        : this(
            fileName,
            collectionPropertyName,
            ResolveDefaultIdentity,
            filePathResolver,
            serializerOptions)
    {
    }

    public UserJsonRootArrayConfigPersister(
        string fileName,
        string collectionPropertyName,
        Func<string> identityResolver,
        Func<string, string> filePathResolver,
        JsonSerializerOptions? serializerOptions = null)
    {
        _fileName = string.IsNullOrWhiteSpace(fileName)
            ? throw new ArgumentException("Config file name is required.", nameof(fileName))
            : fileName;
        ArgumentException.ThrowIfNullOrWhiteSpace(collectionPropertyName);
        _identityResolver = identityResolver ??
            throw new ArgumentNullException(nameof(identityResolver));
        _filePathResolver = filePathResolver ??
            throw new ArgumentNullException(nameof(filePathResolver));
        _serializerOptions = serializerOptions;

        // The name is matched case-sensitively.
        _collectionProperty = typeof(TConfig).GetProperty(
            collectionPropertyName,
            BindingFlags.Instance | BindingFlags.Public) ??
            throw new ArgumentException(
                $"Public instance property '{collectionPropertyName}' was not found on type '{typeof(TConfig).Name}'.",
                nameof(collectionPropertyName));

        MethodInfo? setter = _collectionProperty.SetMethod;

        // The setter checks keep SetValue in Load from failing on a read-only or non-public
        // property. IsAssignableFrom also rejects types such as TItem[], which a List can't be
        // stored into.
        if (setter == null ||
            !setter.IsPublic ||
            setter.IsStatic ||
            !_collectionProperty.PropertyType.IsAssignableFrom(typeof(List<TItem>)))
        {
            throw new ArgumentException(
                $"Property '{collectionPropertyName}' on type '{typeof(TConfig).Name}' must be a writable " +
                $"property assignable from 'List<{typeof(TItem).Name}>'.",
                nameof(collectionPropertyName));
        }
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

            // A missing or whitespace-only file yields CreateDefault's object, with no log entry
            // and no OnInvalidJson call.
            if (!File.Exists(path))
                return CreateDefault();

            string json = File.ReadAllText(path);

            if (string.IsNullOrWhiteSpace(json))
                return CreateDefault();

            List<TItem>? items = JsonHelper.DeserializeObjectByString<List<TItem>>(
                json,
                _serializerOptions);

            // Only a null result counts as invalid. The file holds just the list, so every other
            // TConfig property always comes from CreateDefault.
            if (items == null)
            {
                GalvaRia.Logging.LogHelper.Trade.LogError(
                    "[" + GetType().Name + "] Invalid config JSON; defaults will be used. stage=deserialize");
                OnInvalidJson(path);
                return CreateDefault();
            }

            // The default's list is replaced, not merged: a default with two items and a file with
            // one give a config with one item.
            TConfig config = CreateDefault();
            _collectionProperty.SetValue(config, items);

            return config;
        }
    }

    public void Save(object config)
    {
        if (config is not TConfig typed)
        {
            throw new ArgumentException(
                $"Persister for '{typeof(TConfig).Name}' cannot save '{config?.GetType().Name ?? "null"}'.",
                nameof(config));
        }

        lock (_syncRoot)
        {
            // A null list is written as an empty array, so the next Load returns an empty list
            // rather than the default. Other TConfig properties are not written.
            object? value = _collectionProperty.GetValue(typed) ?? new List<TItem>();
            JsonHelper.SaveJsonFileAllType(value, GetOrCreateFilePath(), _serializerOptions);
        }
    }

    /// <summary>
    /// Overrides may seed default items, which Load keeps only when the file is missing, blank or
    /// invalid.
    /// </summary>
    protected virtual TConfig CreateDefault() => new();

    protected virtual void OnInvalidJson(string filePath)
    {
    }

    /// <summary>
    /// Runs when the path is first needed, not at construction.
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
    /// Every caller holds _syncRoot. The resolved path is kept for the life of the instance, even
    /// if the identity later changes.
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
}
