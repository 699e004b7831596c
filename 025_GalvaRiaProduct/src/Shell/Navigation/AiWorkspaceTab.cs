using Avalonia;
using Avalonia.Controls;

namespace GalvaRia.Product.Shell.Navigation;

// 工作区标签页：键、标题与对应的导航项。
public sealed record AiWorkspaceTab(string Key, string Title, AiNavEntry Entry);
