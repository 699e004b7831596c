namespace GalvaRia.Workspace.MiniAssist;

/// <summary>
/// Mini Assist 는 기본 강도가 아니라 선택적 보조 표시이고, main UI에서는 메뉴바 우측 네이티브 캡슐 하나만 표시합니다.
/// 설정/캡슐/창 조건을 명확히 분리해 펼치기 실패가 다시 생기지 않도록 확정된 표시와 확장 조건을 고정합니다.
/// </summary>
public static class MiniAssistVisibilityPolicy
{
    /// <summary>
    /// The capsule shows only when the panel is enabled and has something to display; either false
    /// hides it.
    /// </summary>
    public static bool ShouldShowCapsule(bool isEnabled, bool hasDisplayContent)
    {
        return isEnabled && hasDisplayContent;
    }

    public static bool ShouldCollapseAfterDeactivated(bool isExpanded)
    {
        // 창을 추가로 숨기지 않은 채 이미 펼쳐진 캡슐만 좁힙니다.
        return isExpanded;
    }

    /// <summary>
    /// Only a real change passes, so asking for the current state returns false; collapsing never
    /// needs the panel to be enabled.
    /// </summary>
    public static bool CanChangeExpanded(bool isEnabled, bool isExpanded, bool targetExpanded)
    {
        // 숨김 명령에는 enabled 조건을 적용하지 않습니다.
        return isExpanded != targetExpanded && (!targetExpanded || isEnabled);
    }

    /// <summary>
    /// Without the native menu-bar capsule, a press in the main window never collapses anything.
    /// </summary>
    public static bool ShouldCollapseAfterMainWindowPointerPressed(
        bool usesNativeMenuBarCapsule,
        bool isExpanded)
    {
        // 네이티브 캡슐을 쓰는 경우에만 펼쳐진 캡슐을 닫습니다.
        return usesNativeMenuBarCapsule && isExpanded;
    }
}
