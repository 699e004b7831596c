/*
 * An immutable theme description; the constructor rejects a blank id or display name and a null
 * resource URI.
 */
using System;
using Avalonia.Styling;

namespace GalvaRia.UI;

/// <summary>
/// 描述一个主题的元数据：id、显示名、资源文件路径以及期望的 ThemeVariant（用于注入 RequestedThemeVariant）。
/// </summary>
public sealed class ThemeDefinition
{
	public ThemeDefinition(string id, string displayName, Uri resourceUri, ThemeVariant requestedThemeVariant, bool isBuiltIn = false)
	{
		if (string.IsNullOrWhiteSpace(id))
		{
			throw new ArgumentException("主题 Id 不能为空。", nameof(id));
		}

		if (string.IsNullOrWhiteSpace(displayName))
		{
			throw new ArgumentException("主题显示名不能为空。", nameof(displayName));
		}

		Id = id;
		DisplayName = displayName;
		ResourceUri = resourceUri ?? throw new ArgumentNullException(nameof(resourceUri));
		// A null variant becomes ThemeVariant.Default instead of failing.
		RequestedThemeVariant = requestedThemeVariant ?? ThemeVariant.Default;
		IsBuiltIn = isBuiltIn;
	}

	public string Id { get; }
	public string DisplayName { get; }
	public Uri ResourceUri { get; }
	public ThemeVariant RequestedThemeVariant { get; }
	public bool IsBuiltIn { get; }
}
