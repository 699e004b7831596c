/*
 * Holds a fixed table of icon definitions and a string lookup built over it. The list is created
 * once in a static field initializer and then copied into a frozen dictionary keyed by each
 * definition's ResourceKey. All hands out the list in its declared order, and TryGet answers
 * single lookups by key against the dictionary. Both fields are built the first time any member of
 * the class is touched, and neither changes after that. The dictionary is built from the list, so
 * every ResourceKey in the table must be distinct for the class to initialize at all.
 */
using System.Collections.Frozen;

namespace GalvaRia.UI;

/// <summary>
/// Static class with no instance state, so every caller shares the same two fields. C# runs static
/// field initializers in textual order, so _all is filled before _byResourceKey reads it. If the
/// two declarations were swapped, ToFrozenDictionary would receive a null source and throw. An
/// exception during initialization is wrapped in a TypeInitializationException, and the class then
/// stays unusable for the rest of the process.
/// </summary>
public static class FigmaIconCatalog
{
    /// <summary>
    /// Each entry passes a FigmaIconKeys member first, then four strings and an integer size in
    /// positional order, followed by the named arguments rawSize and, on some entries, recolorable.
    /// Only the login WeChat, QQ and Weibo entries and the three 80-sized special entries pass
    /// recolorable: false. All other entries leave it at the constructor's default. rawSize is not
    /// always equal to the size argument. Most entries pass 0. CommonArrowDown12 pairs 12 with 24,
    /// the drawing-tool entries mostly pair 16 with 20, and others, such as CommonSortAsc12 with 12
    /// and 12, match. The order written here is the order All returns, so inserting an entry in the
    /// middle shifts the index of every later entry.
    /// </summary>
    private static readonly IReadOnlyList<FigmaIconDefinition> _all = new[]
    {
        new FigmaIconDefinition(FigmaIconKeys.CommonClock16, "icon_clock_16", "local:transfer-history-20260908-clock-16", "local:transfer-history-20260908", "local", 16, rawSize: 16),
        new FigmaIconDefinition(FigmaIconKeys.CommonFolder24, "icon_folder_24", "216:5772", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonPlay24, "icon_play_24", "216:5703", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonUninstall24, "icon_uninstall _24", "216:5689", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonAccount24, "icon_account_24", "216:5745", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonAdd24, "icon_add_24", "216:5805", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonAddCircle24, "icon_add-circle_24", "216:5788", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonAlert24, "icon_alert_24", "216:5767", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonAlignLeft24, "icon_align-left_24", "216:5792", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonArrowDown12, "icon_arrow-down_12", "216:5681", "216:2959", "t0injZeJuZIMoO9JZwDb89", 12, rawSize: 24),
        new FigmaIconDefinition(FigmaIconKeys.CommonArrowLeft24, "icon_arrow-left_24", "216:5680", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonArrowRight24, "icon_arrow-right_24", "216:5755", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonDoubleArrowLeft16, "icon_doubleArrow-left_16", "local:mac-icons-20260526-double-arrow-left-16", "local:mac-icons-20260526", "local", 16, rawSize: 24),
        new FigmaIconDefinition(FigmaIconKeys.CommonDoubleArrowRight16, "icon_doubleArrow-right_16", "local:mac-icons-20260526-double-arrow-right-16", "local:mac-icons-20260526", "local", 16, rawSize: 24),
        new FigmaIconDefinition(FigmaIconKeys.CommonDragHandle24, "icon_dragHandle_24", "local:mac-icons-20260526-drag-handle-24", "local:mac-icons-20260526", "local", 24, rawSize: 24),
        new FigmaIconDefinition(FigmaIconKeys.CommonArrowUp12, "icon_arrow-up_12", "216:5732", "216:2959", "t0injZeJuZIMoO9JZwDb89", 12, rawSize: 24),
        new FigmaIconDefinition(FigmaIconKeys.CommonBankCard24, "icon_bank-card_24", "216:5758", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonBarChart24, "icon_bar-chart_24", "216:5691", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonBell24, "icon_bell_24", "216:5797", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonBot24, "icon_bot_24", "216:5736", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonCalendar24, "icon_calendar_24", "216:5741", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonChecked24, "icon_checked_24", "216:5700", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonClose24, "icon_close_24", "216:5750", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonCloud24, "icon_cloud_24", "216:5762", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonCloudCondition24, "icon_云条件单_24", "3317:48250", "3189:54127", "k0OuiDNtRVLQvnMMYntOrK", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonCompass24, "icon_compass_24", "327:3702", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonDelete24, "icon_delete_24", "216:5687", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonDownload24, "icon_download_24", "216:5690", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonEdit24, "icon_edit_24", "216:5688", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonEditSquare24, "icon_edit-square_24", "216:5661", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonEllipsis24, "icon_ellipsis_24", "216:5731", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonError24, "icon_error_24", "216:5799", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonFeedback24, "icon_feedback_24", "216:5695", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonFile24, "icon_file_24", "216:5725", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonFunnel24, "icon_funnel_24", "216:5671", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonGridTrade24, "icon_grid-trade_24", "216:5795", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonHelp24, "icon_help_24", "216:5749", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonImage24, "icon_image_24", "216:5665", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonInfo24, "icon_info_24", "216:5789", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonLineChart24, "icon_line-chart_24", "327:3701", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonLink24, "icon_link_24", "216:5658", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonLinkOff24, "icon_link-off_24", "216:5803", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonLock24, "icon_lock_24", "216:5718", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonMenu24, "icon_menu_24", "216:5786", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonMessage24, "icon_message_24", "216:5673", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonMessageSquare24, "icon_message-square_24", "216:5761", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonMic24, "icon_mic_24", "216:5719", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonMinus24, "icon_minus_24", "216:5796", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonMinusCircle24, "icon_minus-circle_24", "216:5788", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonRefresh24, "icon_refresh_24", "216:5739", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonReport24, "icon_report_24", "216:5657", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonSearch24, "icon_search_24", "216:5686", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonSend24, "icon_send_24", "216:5679", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonSetting24, "icon_setting_24", "216:5674", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonSliders24, "icon_sliders_24", "216:5806", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonSortAsc12, "icon_sort-asc_12", "local:sort-glyphs-20260717-sort-asc-12", "local:sort-glyphs-20260717", "local", 12, rawSize: 12),
        new FigmaIconDefinition(FigmaIconKeys.CommonSortDesc12, "icon_sort-desc_12", "local:sort-glyphs-20260717-sort-desc-12", "local:sort-glyphs-20260717", "local", 12, rawSize: 12),
        new FigmaIconDefinition(FigmaIconKeys.CommonLessEqual12, "icon_less-equal_12", "local:sort-glyphs-20260717-less-equal-12", "local:sort-glyphs-20260717", "local", 12, rawSize: 12),
        new FigmaIconDefinition(FigmaIconKeys.CommonStar24, "icon_star_24", "216:5664", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonStop24, "icon_stop_24", "216:5656", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonStopProfitLoss24, "icon_止盈止损_24", "3317:48274", "3189:54127", "k0OuiDNtRVLQvnMMYntOrK", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonSuccess24, "icon_success_24", "216:5793", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonSwap24Node2165790, "icon_swap_24", "216:5790", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonTableT24, "icon_table-t_24", "216:5685", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonTag24, "icon_tag_24", "local:icon-adjust-20260627-tag-24", "local:icon-adjust-20260627", "local", 24, rawSize: 24),
        new FigmaIconDefinition(FigmaIconKeys.CommonTop24, "icon_top_24", "216:5724", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonToolbox24, "icon_toolbox_24", "local:mac-icons-20260609-toolbox-24", "local:mac-icons-20260609", "local", 24, rawSize: 24),
        new FigmaIconDefinition(FigmaIconKeys.CommonUp24, "icon_up_24", "216:5738", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonUser24, "icon_user_24", "216:5777", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonViewGrid24, "icon_view-grid_24", "216:5696", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonViewList24, "icon_view-list_24", "216:5669", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonVisibilityOff24, "icon_visibility-off_24", "216:5785", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonVisibilityOn24, "icon_visibility-on_24", "216:5743", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonWarning24, "icon_warning_24", "216:5711", "216:2959", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.FillStar24, "icon_star-fill_24", "480:50723", "231:4259", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.FillSuccess24, "icon_success-fill_24", "231:4669", "231:4259", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.FillError24, "icon_error-fill_24", "231:4667", "231:4259", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.FillMinusCircle24, "icon_minus-circle-fill_24", "231:4684", "231:4259", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.FillLock24, "icon_lock-fill_24", "231:4670", "231:4259", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.FillAddSquare24, "icon_add-square-fill_24", "231:4673", "231:4259", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.FillArrowDown24, "icon_arrow-down-fill_24", "231:4683", "231:4259", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.FillArrowUp24, "icon_arrow-up-fill_24", "231:4681", "231:4259", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.FillCaretDown24, "icon_caret-down-fill_24", "231:4680", "231:4259", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.FillCaretUp24, "icon_caret-up-fill_24", "231:4679", "231:4259", "t0injZeJuZIMoO9JZwDb89", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.StatusUnlocked24, "icon_status-unlocked_24", "local:trade-order-single-line-icon-button", "local:icon-status", "local", 24, rawSize: 24),
        new FigmaIconDefinition(FigmaIconKeys.LoginWechat20, "login_wechat_20", "local:login-wechat", "local:login-methods", "local", 20, recolorable: false, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.LoginQq20, "login_qq_20", "local:login-qq", "local:login-methods", "local", 20, recolorable: false, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.LoginWeibo20, "login_weibo_20", "local:login-weibo", "local:login-methods", "local", 20, recolorable: false, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.LoginMail20, "login_mail_20", "local:login-mail", "local:login-methods", "local", 20, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.LoginQrCode20, "login_qr-code_20", "local:login-qr-code", "local:login-methods", "local", 20, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.LoginUsers20, "login_users_20", "local:login-users", "local:login-methods", "local", 20, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.SpecialEmptyState80, "special_empty-state_80", "local:empty-state", "local:special", "local", 80, recolorable: false, rawSize: 80),
        new FigmaIconDefinition(FigmaIconKeys.SpecialNoNetworkEmptyState80, "special_no-network-empty-state_80", "41:3905", "41:3723", "Bf6Zig31lKKBYP1Fa7yCkb", 80, recolorable: false, rawSize: 80),
        new FigmaIconDefinition(FigmaIconKeys.SpecialSearchHistoryEmptyState80, "special_search-history-empty-state_80", "local:search-history-empty-state", "local:special", "local", 80, recolorable: false, rawSize: 80),
        new FigmaIconDefinition(FigmaIconKeys.DrawLinePropertyStroke24, "悬浮栏-线条/边框颜色", "3152:40648", "3152:40646", "k0OuiDNtRVLQvnMMYntOrK", 24, rawSize: 24),
        new FigmaIconDefinition(FigmaIconKeys.DrawLinePropertyFill24, "悬浮栏-背景填充颜色", "3152:40649", "3152:40646", "k0OuiDNtRVLQvnMMYntOrK", 24, rawSize: 24),
        new FigmaIconDefinition(FigmaIconKeys.DrawLinePropertyText24, "悬浮栏-文字颜色", "3152:40650", "3152:40646", "k0OuiDNtRVLQvnMMYntOrK", 24, rawSize: 24),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineClearAll24, "icon_delete all_24", "3340:50759", "3340:50720", "k0OuiDNtRVLQvnMMYntOrK", 24, rawSize: 24),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineRectangle16, "icon_矩形", "local:draw-line-20260713-rectangle-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineText16, "icon_文本", "local:draw-line-20260713-text-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineMagnet16, "吸铁石", "3189:54013", "3189:53995", "k0OuiDNtRVLQvnMMYntOrK", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineLock16, "draw_line_lock", "21:175934", "21:175908", "B1JcD4TJn60j94wKamWtl5", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineRuler16, "测量工具", "3339:50522", "3189:53995", "k0OuiDNtRVLQvnMMYntOrK", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineContinuous16, "draw_line_continuous", "21:176051", "21:175908", "B1JcD4TJn60j94wKamWtl5", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineCrossPeriod16, "icon_zoom-in_24", "3189:54028", "3189:53995", "k0OuiDNtRVLQvnMMYntOrK", 16, rawSize: 16),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineSegment16, "icon_线段", "local:draw-line-20260713-segment-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineStraight16, "icon_直线", "local:draw-line-20260713-straight-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineRay16, "icon_射线", "local:draw-line-20260713-ray-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineArrow16, "icon_箭头", "local:draw-line-20260713-arrow-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineHorizon16, "icon_水平线", "local:draw-line-20260713-horizon-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineVertical16, "icon_垂直线", "local:draw-line-20260713-vertical-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineParallel16, "icon_平行线", "local:draw-line-20260713-parallel-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineFibonacci16, "icon_黄金分割线", "local:draw-line-20260713-fibonacci-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLinePolyline16, "icon_折线", "local:draw-line-20260713-polyline-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineCircle16, "icon_圆形", "local:draw-line-20260713-circle-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineTriangle16, "icon_三角形", "local:draw-line-20260713-triangle-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineChannelLine16, "icon_通道线", "local:draw-line-20260713-channel-line-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineAndrewsPitchfork16, "icon_安德鲁音叉线", "local:draw-line-20260713-andrews-pitchfork-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineGannSquare16, "icon_江恩角度线", "local:draw-line-20260713-gann-square-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineNewBoxLine16, "icon_箱体线", "local:draw-line-20260713-new-box-line-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineWave3_16, "icon_三浪线", "local:draw-line-20260713-wave-3-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineWave5_16, "icon_五浪线", "local:draw-line-20260713-wave-5-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineWave8_16, "icon_八浪线", "local:draw-line-20260713-wave-8-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineFreeDraw16, "icon_自由画线", "local:draw-line-20260713-free-draw-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineTimeRuler16, "icon_时间尺", "local:draw-line-20260713-time-ruler-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineAmpRuler16, "icon_幅度尺", "local:draw-line-20260713-amp-ruler-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineUpArrow16, "icon_上涨箭头", "local:draw-line-20260713-up-arrow-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineDownArrow16, "icon_下跌箭头", "local:draw-line-20260713-down-arrow-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineTrendArrow16, "icon_趋势箭头", "local:draw-line-20260713-trend-arrow-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineBullPnl16, "icon_多头盈亏线", "local:draw-line-20260713-bull-pnl-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineBearPnl16, "icon_空头盈亏线", "local:draw-line-20260713-bear-pnl-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineFibPeriod16, "icon_斐波那契线", "local:draw-line-20260713-fib-period-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineEqPeriod16, "icon_等周期线", "local:draw-line-20260713-eq-period-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineMeasureTarget16, "icon_度量目标线", "local:draw-line-20260713-measure-target-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineAnnulus16, "icon_栅形线", "local:draw-line-20260713-annulus-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineArc16, "icon_圆弧线", "local:draw-line-20260713-arc-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineRegressionTrend16, "icon_线性回归带", "local:draw-line-20260713-regression-trend-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineEllipse16, "icon_椭圆形", "local:draw-line-20260713-ellipse-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineWaveRuler16, "icon_波浪尺", "local:draw-line-20260713-wave-ruler-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineSpeedResistance16, "icon_速阻线", "local:draw-line-20260713-speed-resistance-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLinePercentage16, "icon_百分比回撤线", "local:draw-line-20260713-percentage-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineFlagChannel16, "icon_旗形通道线", "local:draw-line-20260713-flag-channel-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.DrawLineCallout16, "icon_文字注释", "local:draw-line-20260713-callout-16", "local:draw-line-20260713", "local", 16, rawSize: 20),
        new FigmaIconDefinition(FigmaIconKeys.CommonForex24, "icon_forex_24", "local:forex", "local:nav-2026-0622", "local", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonKline24, "icon_kline_24", "local:kline", "local:nav-2026-0622", "local", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonOptions24, "icon_options_24", "local:options", "local:nav-2026-0622", "local", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonPanelLeft24, "icon_panelLeft_24", "local:panel-left", "local:nav-2026-0622", "local", 24, rawSize: 0),
        new FigmaIconDefinition(FigmaIconKeys.CommonSpot24, "icon_spot_24", "local:spot", "local:nav-2026-0622", "local", 24, rawSize: 0)
    };

    /// <summary>
    /// Copies every definition into a read-optimized dictionary once, keyed by the ResourceKey
    /// property. ToFrozenDictionary throws ArgumentException when two entries yield the same key,
    /// so a duplicate added to the table breaks the first access to the class rather than silently
    /// overwriting. StringComparer.Ordinal compares keys code unit by code unit with no culture or
    /// case folding. Under it, a key that differs from a stored one only in letter case, such as an
    /// upper-case first letter, is a miss. The frozen dictionary cannot be changed after creation,
    /// so an icon added at runtime cannot appear in lookups.
    /// </summary>
    private static readonly FrozenDictionary<string, FigmaIconDefinition> _byResourceKey = _all.ToFrozenDictionary(
        icon => icon.ResourceKey,
        StringComparer.Ordinal);

    /// <summary>
    /// Returns the same list instance on every call, in the order the entries are declared above.
    /// Enumerating it allocates no new collection. Code that needs lookup by key should use TryGet,
    /// because scanning this list is linear in the number of entries.
    /// </summary>
    public static IReadOnlyList<FigmaIconDefinition> All => _all;

    /// <summary>
    /// Returns true and the matching definition when resourceKey is present under ordinal
    /// comparison. Otherwise it returns false, and definition is left at the type's default value.
    /// The null-forgiving operator only silences the nullable warning on the out parameter and does
    /// not change that default, so callers must test the return value before using definition. A
    /// null resourceKey is rejected by the dictionary with an ArgumentNullException instead of
    /// returning false. An empty or unknown key simply returns false.
    /// </summary>
    public static bool TryGet(string resourceKey, out FigmaIconDefinition definition) =>
        _byResourceKey.TryGetValue(resourceKey, out definition!);
}
