/*
 * Shows folder and file pickers and a modal name dialog for creating or renaming items, and
 * returns each outcome as a HostControlDataResult. Each picker or dialog task is built inside a
 * factory passed to the caller-supplied commit delegate. Whenever commit's result carries an
 * Error, that result is returned unchanged. Otherwise the task is awaited outside commit, and the
 * final payload is built through commit again. A cancelled token surfaces as
 * OperationCanceledException after the await. An empty object payload means nothing was picked or
 * the dialog was dismissed.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalvaRia.Ai.Runtime;
using GalvaRia.Logging;
using GalvaRia.UI;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal static class HostControlProjectForm
{
    /// <summary>
    /// Upper bound on how many picked file paths PickFilesAsync returns; any further files are
    /// dropped from the payload but still disposed.
    /// </summary>
    private const int MaxProjectImportPaths = 200;

    internal static async Task<HostControlDataResult> PickDirectoryAsync(
        Window owner, Func<Func<HostControlDataResult>, HostControlDataResult> commit, CancellationToken token)
    {
        // Returns Unavailable without calling commit when the platform cannot show a folder
        // picker.
        if (!owner.StorageProvider.CanPickFolder)
        {
            return new HostControlDataResult(null, HostControlErrorCode.Unavailable);
        }
        var selection = commit(() => new HostControlDataResult(owner.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = "选择项目文件夹", AllowMultiple = false })));
        if (selection.Error is not null)
        {
            return selection;
        }
        // The payload is the unawaited picker task that the factory created, so the await happens
        // outside commit.
        var folders = await (Task<IReadOnlyList<IStorageFolder>>)selection.Payload!;
        try
        {
            token.ThrowIfCancellationRequested();
            // A path is reported only for exactly one folder that maps to a local file system
            // path; anything else yields an empty payload.
            var path = folders.Count == 1 ? folders[0].TryGetLocalPath() : null;
            if (path is null)
            {
                return commit(static () => new HostControlDataResult(new { }));
            }
            // Trimming the trailing separator first makes "/data/proj/" give "proj". For a root
            // such as "/" the name is empty, so the path itself is used as the name.
            var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
            return commit(() => new HostControlDataResult(
                new { name = name.Length > 0 ? name : path, path }));
        }
        finally
        {
            // Runs even when the token check throws, so every returned folder handle is released.
            foreach (var folder in folders)
            {
                folder.Dispose();
            }
        }
    }
    internal static async Task<HostControlDataResult> PickFilesAsync(
        Window owner, Func<Func<HostControlDataResult>, HostControlDataResult> commit, CancellationToken token)
    {
        if (!owner.StorageProvider.CanOpen)
        {
            return new HostControlDataResult(null, HostControlErrorCode.Unavailable);
        }
        var selection = commit(() => new HostControlDataResult(owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "选择要导入的项目文件",
            AllowMultiple = true
        })));
        if (selection.Error is not null)
        {
            return selection;
        }
        var files = await (Task<IReadOnlyList<IStorageFile>>)selection.Payload!;
        var selected = files;
        try
        {
            token.ThrowIfCancellationRequested();
            if (selected.Count == 0)
            {
                return commit(static () => new HostControlDataResult(new { }));
            }
            // Only the first 200 files are mapped to local paths; TryGetLocalPath may give null
            // for files with no local path.
            var paths = selected.Take(MaxProjectImportPaths).Select(static file => file.TryGetLocalPath()).ToArray();
            // A single unmapped file rejects the whole selection as BadRequest, and this result
            // does not pass through commit.
            if (paths.Any(string.IsNullOrEmpty))
            {
                return new HostControlDataResult(null, HostControlErrorCode.BadRequest);
            }
            // The reported name is the first selected file's name, and the paths array may be
            // shorter than the selection.
            return commit(() => new HostControlDataResult(
                new { name = selected[0].Name, paths }));
        }
        finally
        {
            foreach (var file in selected)
            {
                file.Dispose();
            }
        }
    }
    internal static async Task<HostControlDataResult> ShowAsync(
        Window owner, JsonElement payload, Func<Func<HostControlDataResult>, HostControlDataResult> commit,
        CancellationToken token)
    {
        // GetProperty throws if "mode" is absent. Any unlisted mode falls through to the
        // project-rename texts.
        var mode = payload.GetProperty("mode").GetString();
        var create = mode == "create";
        // Only the chat and artifact renames cap the name at 20 runes and show a live counter.
        var limitToTwenty = mode is "rename-chat" or "rename-artifact";
        // These two modes may confirm a name equal to the original; the other rename modes require
        // a change.
        var allowUnchanged = mode is "rename-library" or "rename-artifact";
        var (title, label, actionText) = mode switch
        {
            "create" => ("创建项目", "项目名称", "创建项目"),
            "rename-chat" => ("重命名", "对话名称", "确认"),
            "rename-entry" => ("重命名", "输入新名称", "保存"),
            "rename-library" => ("重命名", "输入新名称", "确认"),
            "rename-artifact" => ("重命名", "产物名称", "确认修改"),
            _ => ("重命名项目", "项目名称", "保存")
        };
        // Rename modes require a "name" property in the payload; create always starts empty.
        string initialName = create ? string.Empty : payload.GetProperty("name").GetString()!;
        string? rootPath = null;
        var picking = false;
        var edited = false;
        var closed = false;
        var dialog = new GalvaRiaWindow(title, null, 440, 300, showAppNameOnTitleBar: true)
        {
            Height = double.NaN,
            SizeToContent = SizeToContent.Height,
            ShowMinimizeButton = false,
            ShowMaximizeButton = false,
            TitleAlignment = GalvaRiaWindowTitleAlignment.Center,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // The 30-character cap in create mode matches the truncation applied to folder names
        // below.
        var name = new FxTextBox { Text = initialName, PlaceholderText = label, MaxLength = create ? 30 : 512 };
        AutomationProperties.SetName(name, label);
        var nameCount = limitToTwenty ? new FxTextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        } : null;
        if (nameCount is not null)
        {
            TextBlockExtension.SetFontSizeKey(nameCount, FontKeys.Small);
            name.InnerRightContent = nameCount;
        }
        var confirm = new FxButton { Content = actionText, Variant = GalvaRiaButtonVariant.Primary };
        var cancel = new FxButton { Content = "取消", Variant = GalvaRiaButtonVariant.Ghost };
        var buttons = new FxStackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        ThemeMetricExtension.SetSpacingMetric(buttons, ComponentMetricKeys.GapSm);
        buttons.Children.Add(cancel); buttons.Children.Add(confirm);
        var content = new FxStackPanel { Margin = new Thickness(16) };
        ThemeMetricExtension.SetSpacingMetric(content, ComponentMetricKeys.GapMd);
        content.Children.Add(name);
        if (create)
        {
            var chooseFolder = new FxButton
            {
                Content = "选择项目文件夹（可选）",
                Variant = GalvaRiaButtonVariant.Ghost,
                HorizontalAlignment = HorizontalAlignment.Left,
                IsEnabled = dialog.StorageProvider.CanPickFolder
            };
            var folder = new FxTextBlock { Text = "未选择时，将在默认项目路径中创建同名文件夹", TextWrapping = TextWrapping.Wrap };
            TextBlockExtension.SetForegroundKey(folder, "Brush.TextSecondary");
            chooseFolder.Click += async (_, _) =>
            {
                // Ignores clicks while a pick is running or after the dialog has closed. Setting
                // picking and calling UpdateConfirm keeps confirm disabled until the pick ends.
                if (picking | closed) return;
                picking = true;
                chooseFolder.IsEnabled = false;
                UpdateConfirm();
                try
                {
                    var folders = await dialog.StorageProvider.OpenFolderPickerAsync(
                        new FolderPickerOpenOptions { Title = "选择项目文件夹", AllowMultiple = false });
                    foreach (var selected in folders)
                    {
                        // Every returned folder is disposed, including those skipped because the
                        // dialog closed or the token was cancelled.
                        using (selected)
                        {
                            if (closed || token.IsCancellationRequested) continue;
                            if (selected.TryGetLocalPath() is not { } path) continue;
                            rootPath = path;
                            folder.Text = path;
                            if (!edited)
                            {
                                var fileName = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
                                // Auto-fills the name from the folder only while the user has not
                                // typed. For example, a 40-character folder name is cut to its
                                // first 30 UTF-16 chars.
                                name.Text = fileName.Length > 30 ? fileName[..30] : fileName;
                                // Assigning name.Text fires TextChanged, which sets edited.
                                // Clearing it again treats the auto-filled name as unedited, so a
                                // later folder pick can replace it.
                                edited = false;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception type name is logged, not its message.
                    LogHelper.Quote.LogWarn($"[host-control] project folder picker failed: {ex.GetType().Name}");
                    if (!closed) folder.Text = "无法选择文件夹，请重试。";
                }
                finally
                {
                    picking = false;
                    // Re-enables the button and recomputes confirm only while the dialog is still
                    // open.
                    if (!closed) { chooseFolder.IsEnabled = true; UpdateConfirm(); }
                }
            };
            content.Children.Add(chooseFolder); content.Children.Add(folder);
        }
        content.Children.Add(buttons);
        dialog.WindowContent = content;
        name.TextChanged += (_, _) => { edited = true; UpdateConfirm(); };
        // Enter and the confirm button both go through ConfirmForm, so both obey the same
        // enablement rules.
        confirm.Click += (_, _) => ConfirmForm();
        // Closing without an argument gives the default bool, false, so cancel, Escape and the
        // title bar all count as not accepted.
        cancel.Click += (_, _) => dialog.Close();
        dialog.Closed += (_, _) => closed = true;
        dialog.Opened += (_, _) => { name.Focus(); name.SelectAll(); };
        dialog.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                dialog.Close();
            }
            else if (e.Key == Key.Enter && name.IsFocused)
            {
                e.Handled = true;
                ConfirmForm();
            }
        };

        // Sets the counter and the confirm state before first display; a rename that must change
        // starts with confirm disabled.
        UpdateConfirm();
        var showResult = commit(() => new HostControlDataResult(dialog.ShowDialog<bool>(owner)));
        if (showResult.Error is not null)
        {
            return showResult;
        }
        // Cancellation closes the dialog on the UI thread. The registration is disposed when the
        // method exits.
        using var registration = token.Register(() => Dispatcher.UIThread.Post(() =>
        {
            if (!closed) dialog.Close();
        }));
        var accepted = await (Task<bool>)showResult.Payload!;
        // After cancellation the method throws instead of returning whatever the dialog produced.
        token.ThrowIfCancellationRequested();
        return commit(() =>
        {
            if (!accepted)
            {
                return new HostControlDataResult(new { });
            }
            // Returns the trimmed name. The path stays null unless a local folder was picked in
            // create mode.
            return new HostControlDataResult(new { name = name.Text!.Trim(), path = rootPath });
        });

        void UpdateConfirm()
        {
            var value = name.Text ?? string.Empty;
            var trimmed = value.Trim();
            if (nameCount is not null)
            {
                // Counts Unicode runes, so an emoji made of a surrogate pair counts once. The
                // counter turns to the error color from 20, e.g. "21/20".
                var count = value.EnumerateRunes().Count();
                nameCount.Text = $"{count}/20";
                TextBlockExtension.SetForegroundKey(nameCount, count >= 20 ? "Brush.StatusError100" : "Brush.TextTertiary");
            }
            // Confirm requires no pick in progress, a non-blank trimmed name with no control
            // characters, at most 20 runes where limited, and a change from the trimmed original
            // unless creating or allowUnchanged. For example, renaming chat "Notes" to "Notes "
            // stays disabled.
            confirm.IsEnabled = !picking &&
                trimmed.Length > 0 &&
                !trimmed.Any(char.IsControl) &&
                (!limitToTwenty || trimmed.EnumerateRunes().Count() <= 20) &&
                (create || allowUnchanged || trimmed != initialName.Trim());
        }
        void ConfirmForm()
        {
            // Close(true) completes the ShowDialog task with true, which marks the name as
            // accepted.
            if (confirm.IsEnabled) dialog.Close(true);
        }
    }
}
