using System;
using Avalonia.Controls;

namespace GalvaRia.CompositeControl.Update;

/// <summary>Update 通知的视觉描述：显示名称与图标工厂。</summary>
public sealed record UpdateNotificationBranding(
    string DisplayName,
    Func<double, double, Control> CreateIcon);
