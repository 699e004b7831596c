/*
 * Implements a trading-form field where the user types to search contracts, picks one from a
 * KeyboardElf popup, and the field stores the result as a Code_F along with its price step. The
 * text box drives search: its TextChanged handler sends text to the popup, and the popup's
 * selection callback feeds Commit. Commit is the one path that sets the contract and fires
 * ContractSelected. Shared flags (_isSearching, _isChangingBySelf, _isLocked and the
 * popup-suppression pair) tie together focus, key, pointer and text events, so programmatic edits
 * must be wrapped in _isChangingBySelf. Product-class filtering is applied both inside the data
 * provider and again at commit time against QuerySupport.ContractInfosFromQuotes. Locking disables
 * the text box and closes the popup, and a delayed, versioned lost-focus check commits typed text
 * or restores the last contract.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.TextInput;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using GalvaRia.CompositeControl.KeyboardElf;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.UI;
using GalvaRia.Logging;

namespace GalvaRia.CompositeControl.TradeControl
{
    /// <summary>
    /// Reusable contract selector/search field.
    /// Provides: type to search -> KeyboardElf popup -> select -> resolved Code_F.
    /// ESC exits search mode; other navigation keys are handled by the popup.
    /// </summary>
    public class ContractSearchField : UserControl, IDisposable
    {
        /// <summary>
        /// Width of the label column when a non-empty label is shown in the standard (non-compact)
        /// layout.
        /// </summary>
        private const double FieldLabelWidth = 64;
        private const double PopupHorizontalBorderAlignmentOffset = -1;
        /// <summary>
        /// TrailingButtonSize sizes the trailing slot that holds both the lock toggle and the clear
        /// button. The visual and icon sizes below size their inner chrome, and
        /// TrailingButtonIconSize also sets the leading search icon's column width.
        /// </summary>
        private const double TrailingButtonSize = 20;
        private const double TrailingButtonVisualSize = 16;
        private const double TrailingButtonIconSize = 12;
        private const double CompactSearchHeight = 34;
        private const double CompactLeadingIconWidth = 26;
        /// <summary>
        /// Passed to the search data provider as its history scope; being static, every instance of
        /// this field shares the same scope.
        /// </summary>
        private static readonly Guid SearchHistoryScopeId = new Guid("e461d53a-7fef-49c5-9db7-b01b4f64f8c1");

        // ====== Theme Colors ======
        private static Color CardBg => GetThemeColor("Brush.SurfaceQuaternary");
        /// <summary>
        /// Each color property is a getter that looks up the theme on every read, so it reflects
        /// the theme active at the moment of access rather than at construction.
        /// </summary>
        private static Color CardBorderNormal => GetThemeColor("Brush.Border04");
        private static Color CardBorderFocus => GetThemeColor("Brush.BorderActive");
        private static Color LabelColor => GetThemeColor("Brush.TextTertiary");
        private static Color ValueColor => GetThemeColor("Brush.TextPrimary");
        private static Color PlaceholderColor => GetThemeColor("Brush.TextTertiary");
        private static Color AccentBlue => GetThemeColor("Brush.TextActive");
        private static Color DropdownBg => GetThemeColor("Brush.SurfacePrimary");
        private static Color DropdownBorder => GetThemeColor("Brush.BorderActive");
        private static Color ItemHoverBg => GetThemeColor("Brush.SurfaceHover");
        private static Color NameColor => GetThemeColor("Brush.TextPrimary");
        private static Color MainBadgeColor => GetThemeColor("Brush.StatusWarning100");
        private static Color OptionBadgeColor => GetThemeColor("Brush.NewTrend1");
        private static Color MutedTextColor => GetThemeColor("Brush.TextTertiary");
        private static Color StarActiveColor => GetThemeColor("Brush.StatusWarning100");
        private static Color StarInactiveColor => GetThemeColor("Brush.IconSecondary");

        /// <summary>
        /// Reads a brush from the current theme table and returns its color; when the entry is not
        /// a solid-color brush, the null-conditional chain falls through to Transparent.
        /// </summary>
        private static Color GetThemeColor(string brushKey)
        {
            return (Themes.Brushes[brushKey] as ISolidColorBrush)?.Color ?? Colors.Transparent;
        }

        // ====== UI Elements ======
        private Border _card;
        /// <summary>
        /// Display-only text for the committed contract; it is not hit-testable and is created
        /// hidden.
        /// </summary>
        private TextBlock _valueText;
        private TextBox _searchBox;
        /// <summary>
        /// True between EnterSearchMode/EnsureSearchModeVisualState and ExitSearchMode; it gates
        /// key navigation, the clear button, and whether a delayed lost-focus check may still act.
        /// </summary>
        private bool _isSearching;
        /// <summary>
        /// True while the input is being updated programmatically
        /// </summary>
        private bool _isChangingBySelf;
        private bool _isLocked;
        /// <summary>
        /// Set after a commit or programmatic set so the TextChanged event raised by re-showing the
        /// committed text does not reopen the popup; cleared once the text differs from
        /// _suppressPopupText.
        /// </summary>
        private bool _suppressPopupUntilUserEdit;
        /// <summary>
        /// Exact text recorded when suppression began; TextChanged compares ordinally against it to
        /// decide whether the user has actually edited.
        /// </summary>
        private string _suppressPopupText;
        /// <summary>
        /// Incremented on every queued lost-focus check; a delayed callback only acts if its
        /// captured value still matches, so only the newest check can exit search mode.
        /// </summary>
        private int _focusValidationVersion;
        private FxToggleButton _lockIconHost;
        private readonly bool _useCompactHeaderStyle;
        private readonly bool _showLeadingSearchIcon;
        private readonly double _standardSearchHeight;
        private readonly bool _showContractName;
        private FxButton _closePopupButton;

        // ====== Dependencies ======
        private ISet<ProductClass> _allowedProductClasses;
        /// <summary>
        /// Search popup shared for the control's lifetime; it is configured in the constructor to
        /// use this field's text box as its input instead of its own.
        /// </summary>
        private readonly KeyboardElf.KeyboardElf _searchPopup;
        /// <summary>
        /// Receives delegates rather than values, so each search reads the current
        /// AllowedProductClasses and IsAllMatch at query time.
        /// </summary>
        private readonly QuoteContractDataProvider _searchDataProvider;

        /// <summary>
        /// Whether to match all instruments (bypass productClasses filter).
        /// </summary>
        public bool IsAllMatch { get; set; }

        /// <summary>
        /// Allowed product classes for this field.
        /// </summary>
        public ISet<ProductClass> AllowedProductClasses
        {
            get => _allowedProductClasses;
            // A null set means no class filter: IsContractAllowed and IsCodeAllowed both accept
            // every contract when it is null.
            set
            {
                // Reference comparison only; assigning a different set with the same members still
                // replaces it, and the provider picks up the new set on its next query through its
                // delegate.
                if (_allowedProductClasses == value) return;
                _allowedProductClasses = value;
            }
        }


        /// <summary>
        /// Locking runs ApplyLockedState first (drops focus, hides popup, disables input), then
        /// syncs the lock toggle and trailing button, and finally exits search mode to restore the
        /// idle border.
        /// </summary>
        public bool IsLocked
        {
            get => _isLocked;
            set
            {
                if (_isLocked == value) return;
                _isLocked = value;
                ApplyLockedState();
                UpdateLockIcon();
                if (value)
                    ExitSearchMode();
            }
        }

        /// <summary>
        /// Whether the user can click the lock icon to unlock a locked contract.
        /// When disabled, a locked contract must be unlocked externally by the host.
        /// </summary>
        public bool AllowUserUnlock
        {
            // Only changes hit testing, cursor and tooltip of the lock toggle; the locked state
            // itself is untouched.
            get => _allowUserUnlock;
            set
            {
                if (_allowUserUnlock == value) return;
                _allowUserUnlock = value;
                ApplyLockInteractivity();
            }
        }

        // ====== Events & Properties ======

        /// <summary>
        /// Fires when user confirms a contract selection.
        /// </summary>
        public event Action<Code_F> ContractSelected;

        /// <summary>
        /// Currently resolved contract (may be Code_F.BadValue if no selection yet).
        /// </summary>
        public Code_F SelectedContract { get; private set; } = Code_F.BadValue;

        /// <summary>
        /// Minimum price step of the selected contract, for price input stepping.
        /// </summary>
        public double SelectedPricStep { get; private set; } = 0.01;

        /// <summary>
        /// Defaults to true so the lock toggle can be clicked unless the host disables it.
        /// </summary>
        private bool _allowUserUnlock = true;
        /// <summary>
        /// Zero-sized, invisible but focusable element placed first in the root grid; it is handed
        /// to the popup through SetExternalInputFocusSink. Being a field initializer, it exists
        /// before the constructor body runs.
        /// </summary>
        private readonly Control _focusSink = BuildFocusSink();

        /// <summary>
        /// Parameters choose between the compact header layout (search icon, no lock toggle) and
        /// the standard labelled layout. A non-positive standardSearchHeight falls back to 36. The
        /// popup is fully configured before BuildRoot runs, and BuildRoot creates _card, _searchBox
        /// and the trailing buttons, so members that touch those must not run before the last line
        /// here.
        /// </summary>
        public ContractSearchField(string label = "合约", bool useCompactHeaderStyle = false, bool showLeadingSearchIcon = false, double standardSearchHeight = 36, bool showContractName = false, bool matchSearchPopupToField = true)
        {
            _useCompactHeaderStyle = useCompactHeaderStyle;
            _showLeadingSearchIcon = showLeadingSearchIcon;
            _standardSearchHeight = standardSearchHeight > 0 ? standardSearchHeight : 36;
            _showContractName = showContractName;
            ThemeMetricAutoBinder.EnableFor(this);

            _searchDataProvider = new QuoteContractDataProvider(
                () => _allowedProductClasses,
                () => IsAllMatch,
                SearchHistoryScopeId);
            _searchPopup = new KeyboardElf.KeyboardElf
            {
                ShowFavoriteButton = true,
                ShowHistoryDeleteButton = false,
            };
            // The popup is told to take its query from outside, so QueueSearch pushes the text box
            // contents into it instead of the popup reading its own input.
            _searchPopup.SetUseExternalSearchInput(true);
            _searchPopup.SetMatchPlacementTargetWidth(matchSearchPopupToField);
            _searchPopup.SetPlacementHorizontalOffset(PopupHorizontalBorderAlignmentOffset);
            _searchPopup.SetShowResultTabsWhenSingleCategory(true);
            _searchPopup.SetDataProvider(_searchDataProvider);
            _searchPopup.SetExternalInputFocusSink(_focusSink);
            _searchPopup.OnItemSelected(HandleSearchItemSelected);
            _searchPopup.OnHidden(HandleSearchPopupHidden);

            SuppressTextBoxStyles();

            Content = BuildRoot(label);
        }

        /// <summary>
        /// Set the current contract programmatically (used when binding an existing position/order).
        /// Does NOT fire ContractSelected.
        /// </summary>
        public void SetContract(Code_F code)
        {
            // Null or bad codes are ignored, leaving the current selection unchanged.
            if (code == null || code.IsBad)
                return;

            // Reject contracts that don't belong to the allowed classes
            if (!IsCodeAllowed(code))
                return;

            // Unlike Commit, this path updates the price step through UpdatePricStep, which keeps
            // the previous step when no positive step is found, instead of resetting it to 0.01.
            SelectedContract = code;
            _isChangingBySelf = true;
            var displayText = FormatContractDisplay(code);
            _valueText.Text = displayText;
            _searchBox.Text = displayText;
            _isChangingBySelf = false;

            UpdatePricStep(code);
            // Suppression is recorded after the text is written, so the identical text left in the
            // box will not reopen the popup on the next TextChanged.
            SuppressPopupUntilUserEdit();
            ExitSearchMode();
        }

        /// <summary>
        /// Clear the current contract and all input.
        /// </summary>
        public void ClearInput()
        {
            // Resets the price step to the 0.01 default and clears popup suppression, so the first
            // character the user types opens the popup right away.
            SelectedContract = Code_F.BadValue;
            SelectedPricStep = 0.01;
            _isChangingBySelf = true;
            _valueText.Text = string.Empty;
            _searchBox.Text = string.Empty;
            _isChangingBySelf = false;
            _suppressPopupUntilUserEdit = false;
            _suppressPopupText = null;
            ExitSearchMode();
        }

        /// <summary>
        /// Activate search input.
        /// </summary>
        public void ActivateSearch()
        {
            EnterSearchMode();
        }

        /// <summary>
        /// Deactivate search input and exit search mode.
        /// </summary>
        public void DeactivateSearch()
        {
            ExitSearchMode();
        }

        // ===================== Search Logic =====================

        private void QueueSearch(string text)
        {
            // A locked field never shows or updates the popup, whatever text arrives.
            if (_isLocked)
                return;

            // Null text becomes an empty query; surrounding whitespace is dropped, so typing only
            // spaces searches as empty.
            string searchText = text?.Trim() ?? string.Empty;

            // While the popup is open, only its query is updated; otherwise it is shown anchored
            // to the card with the text as its first query.
            if (_searchPopup.IsVisible)
            {
                _searchPopup.UpdateExternalSearch(searchText);
                return;
            }

            _searchPopup.Show(_card, searchText);
            UpdateTrailingButtonState();
        }

        /// <summary>
        /// Handle item selection from KeyboardElf.
        /// </summary>
        private bool HandleSearchItemSelected(KeyboardElfResultArgs args)
        {
            // Reads a symbol from the chosen item, commits it, then records the item in the
            // provider's history. Returns false when no code can be read or an exception was
            // logged; exceptions are caught so a failure in Commit or in a ContractSelected
            // handler does not escape into the popup.
            try
            {
                string sym = GetSearchResultCode(args.SelectedItem);
                if (string.IsNullOrWhiteSpace(sym))
                    return false;

                Commit(sym);
                _searchDataProvider.Remember(args.SelectedItem);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"{nameof(ContractSearchField)}.{nameof(HandleSearchItemSelected)} failed: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Prefers the item's CodeText; if that is blank, falls back to the Code object's string
        /// form, and returns an empty string for a null item.
        /// </summary>
        private static string GetSearchResultCode(KeyboardElfItem item)
        {
            var code = item?.CodeText?.Trim();
            if (!string.IsNullOrWhiteSpace(code))
                return code;

            return item?.Code?.ToString()?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Looks up the quote contract list by symbol or display code, ignoring case, and returns
        /// the first match, or null when the list is null or nothing matches.
        /// </summary>
        private static ContractInfo FindContractInfo(string symbol)
        {
            var list = QuerySupport.ContractInfosFromQuotes;
            return list?.Find(c =>
                string.Equals(c.Symbol, symbol, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.DisplayCode, symbol, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Format the contract for display, optionally followed by its Chinese name.
        /// </summary>
        private string FormatContractDisplay(Code_F code)
        {
            // With _showContractName off, only the display code is shown. Example: display code
            // "AB123" with a non-blank name yields "AB123 " plus that name, while a blank name
            // yields just "AB123".
            var display = code.DisplayCode;
            if (!_showContractName)
                return display;

            var chineseName = code.GetChineseName();
            return !string.IsNullOrWhiteSpace(chineseName) ? display + " " + chineseName : display;
        }

        /// <summary>
        /// Matches on instrument id against Symbol or display code against DisplayCode; only a
        /// found entry with a positive step overwrites SelectedPricStep, so a missing or zero step
        /// keeps the prior value.
        /// </summary>
        private void UpdatePricStep(Code_F code)
        {
            var list = QuerySupport.ContractInfosFromQuotes;
            if (list != null)
            {
                var info = list.Find(c =>
                    string.Equals(c.Symbol, code.InstrumentId, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(c.DisplayCode, code.DisplayCode, StringComparison.OrdinalIgnoreCase));
                if (info != null && info.PricStep > 0)
                    SelectedPricStep = info.PricStep;
            }
        }

        /// <summary>
        /// Commits a symbol from a popup pick or from validated typed text. A known ContractInfo
        /// outside the allowed classes is rejected first; then a Code_F built from the symbol goes
        /// through IsCodeAllowed. A rejected symbol returns without changing anything or firing the
        /// event.
        /// </summary>
        private void Commit(string sym)
        {
            // Product class check via ContractInfo
            var info = FindContractInfo(sym);
            if (info != null && !IsContractAllowed(info))
                return;

            // The Code_F is built from the symbol alone with an empty market cast, so any exchange
            // information comes from whatever Code_F derives from the symbol.
            var code = new Code_F(sym, (Market)"");

            if (!IsCodeAllowed(code))
                return;

            // GetPricStep resets the step to 0.01 when the contract has no positive step, so a
            // step from a previous contract never carries over here.
            SelectedContract = code;
            SelectedPricStep = GetPricStep(sym);

            // The placeholder takes the raw symbol while the text takes the formatted display, so
            // clearing the box later still hints at the committed code.
            _isChangingBySelf = true;
            var committedText = FormatContractDisplay(code);
            _valueText.Text = committedText;
            _searchBox.PlaceholderText = sym;
            _searchBox.Text = committedText;
            _isChangingBySelf = false;

            // Suppression records the committed text before ExitSearchMode, so re-showing that
            // text does not trigger a new search.
            SuppressPopupUntilUserEdit();
            ExitSearchMode();
            // Raised last, after state, text and search mode are settled, so handlers see the new
            // SelectedContract and may safely call SetContract or ClearInput.
            ContractSelected?.Invoke(code);
        }

        /// <summary>
        /// Prefers the text box contents; before the box exists it falls back to the selected
        /// contract's display code, then to empty.
        /// </summary>
        private void SuppressPopupUntilUserEdit()
        {
            _suppressPopupUntilUserEdit = true;
            _suppressPopupText = _searchBox?.Text ?? SelectedContract?.DisplayCode ?? string.Empty;
        }

        /// <summary>
        /// Same case-insensitive symbol/display-code match as FindContractInfo, but returns 0.01
        /// when the list is missing, nothing matches or the step is not positive.
        /// </summary>
        private static double GetPricStep(string sym)
        {
            var list = QuerySupport.ContractInfosFromQuotes;
            if (list == null) return 0.01;
            var info = list.Find(c =>
                string.Equals(c.Symbol, sym, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.DisplayCode, sym, StringComparison.OrdinalIgnoreCase));
            return info != null && info.PricStep > 0 ? info.PricStep : 0.01;
        }

        // ===================== Search Mode =====================

        private void EnterSearchMode()
        {
            // Entered from card taps and ActivateSearch; a locked field stays out of search mode.
            if (_isLocked)
                return;

            // Captured before EnsureSearchModeVisualState sets _isSearching, so it is true only
            // when search was already active with the popup open; then typed text and the popup
            // are kept as they are.
            bool reuseVisibleSearchPopup = _isSearching && _searchPopup.IsVisible;
            EnsureSearchModeVisualState();
            if (!reuseVisibleSearchPopup)
                PrepareEmptySearchInput();

            // Focus, caret placement and the empty search are posted at Input priority, so they
            // run after the current tap or call has finished rather than inside it.
            Dispatcher.UIThread.Post(() =>
            {
                _searchBox.Focus();
                _searchBox.CaretIndex = _searchBox.Text?.Length ?? 0;
                if (!reuseVisibleSearchPopup)
                    QueueSearch(string.Empty);
            }, DispatcherPriority.Input);
        }

        /// <summary>
        /// Clears the text under _isChangingBySelf so no TextChanged search fires, and shows the
        /// current contract's code as placeholder so it stays visible while the box is empty.
        /// </summary>
        private void PrepareEmptySearchInput()
        {
            _isChangingBySelf = true;
            _searchBox.PlaceholderText = GetSearchPlaceholder();
            _searchBox.Text = string.Empty;
            _isChangingBySelf = false;
            UpdateTrailingButtonState();
        }

        /// <summary>
        /// Uses the selected contract's display code when there is a valid one; otherwise returns
        /// the default search prompt.
        /// </summary>
        private string GetSearchPlaceholder()
        {
            if (SelectedContract != null && !SelectedContract.IsBad && !string.IsNullOrWhiteSpace(SelectedContract.DisplayCode))
                return SelectedContract.DisplayCode;

            return "请输入代码/名称/简拼";
        }

        /// <summary>
        /// Called from GotFocus, TextChanged, EnterSearchMode and the clear button; it only
        /// switches visuals and flags and never opens the popup itself.
        /// </summary>
        private void EnsureSearchModeVisualState()
        {
            if (_isLocked)
                return;

            _isSearching = true;
            _searchPopup.HandleExternalInputFocusChanged(true);
            _valueText.IsVisible = false;
            _searchBox.IsVisible = true;
            _card.BorderBrush = Themes.Brushes["PrimaryBrush"];
            UpdateTrailingButtonState();
        }

        /// <summary>
        /// Runs even when locked; it hides the popup and tells it the external input lost focus.
        /// Clearing _isSearching makes any pending lost-focus check return without acting.
        /// </summary>
        private void ExitSearchMode()
        {
            _isSearching = false;
            _valueText.IsVisible = false;
            _searchBox.IsVisible = true;
            _card.BorderBrush = Themes.Brushes["BorderBrush"];
            HideSearchPopup();
            _searchPopup.HandleExternalInputFocusChanged(false);
            UpdateTrailingButtonState();
        }

        /// <summary>
        /// Every hide path refreshes the trailing button, since the clear button is tied to search
        /// state and text.
        /// </summary>
        private void HideSearchPopup()
        {
            _searchPopup.Hide();
            UpdateTrailingButtonState();
        }

        /// <summary>
        /// When the popup closes by itself while the field is still searching and the box is not
        /// focused, a lost-focus check is queued so search mode still ends with commit or restore.
        /// </summary>
        private void HandleSearchPopupHidden()
        {
            UpdateTrailingButtonState();
            if (_isSearching && !_searchBox.IsFocused)
                QueueLostFocusValidation();
        }

        /// <summary>
        /// Debounced lost-focus handling. Example: two LostFocus events push the version to 5 then
        /// 6; the callback holding 5 sees the mismatch after its delay and returns, and only the
        /// one holding 6 may validate.
        /// </summary>
        private void QueueLostFocusValidation()
        {
            // Interlocked keeps the increment atomic; the comparison later reads the field on the
            // UI thread.
            int currentVersion = Interlocked.Increment(ref _focusValidationVersion);
            _searchPopup.HandleExternalInputFocusChanged(false);
            // The callback is async void in effect, so its try/catch is the only place its
            // exceptions are logged.
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    // The 90 ms wait lets focus move into the popup or back to the box, or a
                    // pointer reach the card, before deciding that focus has truly left.
                    await Task.Delay(90);
                    // Stale versions and fields already out of search mode skip validation.
                    if (currentVersion != _focusValidationVersion || !_isSearching)
                        return;
                    // Focus back in the box, pointer over the card or an open popup each mean the
                    // user is still interacting, so search mode is kept.
                    if (_searchBox.IsFocused || _card.IsPointerOver || _searchPopup.IsVisible)
                        return;
                    ValidateAndExitSearchMode();
                }
                catch (Exception ex)
                {
                    LogHelper.Trade.LogError($"{nameof(ContractSearchField)}.{nameof(QueueLostFocusValidation)} failed: {ex}");
                }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Typed text that names an allowed contract is committed, which fires ContractSelected;
        /// otherwise the previous valid contract's text is restored, and with no prior contract the
        /// typed text is left in the box.
        /// </summary>
        private void ValidateAndExitSearchMode()
        {
            var t = _searchBox.Text?.Trim();
            if (!string.IsNullOrEmpty(t))
            {
                // The lookup accepts either the symbol or the display code, and Commit receives
                // the display code when present, else the symbol.
                var info = FindContractInfo(t);
                if (info != null && IsContractAllowed(info))
                {
                    Commit(info.DisplayCode ?? info.Symbol);
                    return;
                }
            }

            // Restoring under _isChangingBySelf and then re-arming suppression keeps the restored
            // text from opening the popup.
            if (SelectedContract != null && !SelectedContract.IsBad)
            {
                _isChangingBySelf = true;
                var displayText = FormatContractDisplay(SelectedContract);
                _valueText.Text = displayText;
                _searchBox.Text = displayText;
                _isChangingBySelf = false;
                SuppressPopupUntilUserEdit();
            }
            ExitSearchMode();
        }

        // ===================== KeyDown Navigation =====================

        private void OnNavigationKeyDown(object sender, KeyEventArgs e)
        {
            // While locked, every key is marked handled, so none reach the text box or the popup.
            if (_isLocked)
            {
                e.Handled = true;
                return;
            }

            // Outside search mode keys pass through untouched, so the box's default key handling
            // applies.
            if (!_isSearching)
                return;

            // Escape: exit search mode
            if (e.Key == Key.Escape)
            {
                ExitSearchMode();
                e.Handled = true;
                return;
            }

            // Let KeyboardElf handle the remaining navigation keys
            if (_searchPopup.HandleKeyDown(e))
                e.Handled = true;
        }

        // ===================== Visual Construction =====================

        private Control BuildRoot(string label)
        {
            // _card must be built before the root grid is assembled; BuildCard also creates
            // _searchBox, _valueText and the trailing buttons.
            _card = BuildCard(label);

            // The focus sink is added first and sits at zero size behind the card, so it is never
            // visible or clickable.
            var root = new FxGrid();
            root.Children.Add(_focusSink);
            root.Children.Add(_card);
            return root;
        }

        /// <summary>
        /// Static so the field initializer can call it before any instance state exists.
        /// </summary>
        private static Control BuildFocusSink()
        {
            return new Border
            {
                Width = 0,
                Height = 0,
                Opacity = 0,
                IsHitTestVisible = false,
                IsTabStop = false,
                Focusable = true,
            };
        }

        /// <summary>
        /// Builds the card visual: label + value/input + lock icon
        /// </summary>
        private Border BuildCard(string label)
        {
            // The compact style uses the fixed 34-pixel height; otherwise the
            // constructor-validated standard height is used.
            var card = new FxBorder
            {
                Height = _useCompactHeaderStyle ? CompactSearchHeight : _standardSearchHeight,
                Cursor = new Cursor(StandardCursorType.Ibeam),
            };
            card.SetControl(label + "搜索框", "输入代码、名称或简拼搜索合约",
                AutomationControlType.Edit);
            card.SetBackgroundKey("Brush.SurfaceQuinary");
            // Preserves the card's BorderBrush from component theme binding, since search mode
            // swaps the border between active and normal brushes; the theme-token callback
            // re-applies the normal brush.
            FxComponentThemeBinder.PreserveComponentProperty(card, Border.BorderBrushProperty);
            card.BindThemeTokens(() =>
            {
                card.BorderBrush = Themes.Brushes["BorderBrush"];
            });
            card.SetBorderThicknessMetric(ComponentMetricKeys.BorderSm);
            card.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
            if (_useCompactHeaderStyle)
                card.Padding = new Thickness(12, 0);
            else
                card.SetPaddingMetrics(ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingNone);

            // An empty or null label drops the label column in the standard layout, leaving room
            // for an optional leading icon.
            var showStandardLabel = !string.IsNullOrEmpty(label);
            var rowGrid = new FxGrid
            {
                ColumnDefinitions = CreateCardColumnDefinitions(showStandardLabel),
            };
            // On theme changes the spacing column is recomputed from the current large-margin
            // metric, so the label gap follows the theme.
            if (!_useCompactHeaderStyle && showStandardLabel)
            {
                rowGrid.BindThemeTokens(() =>
                {
                    rowGrid.ColumnDefinitions[1].Width = new GridLength(
                        ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.MarginLg));
                }, ComponentMetricKeys.MarginLg);
            }

            // The compact grid has three columns and the standard grid four, so the value and
            // trailing columns shift by one.
            int valueColumn = _useCompactHeaderStyle ? 1 : 2;
            int trailingColumn = _useCompactHeaderStyle ? 2 : 3;

            if (_useCompactHeaderStyle)
            {
                var searchIcon = new GalvaRiaIcon(
                    FigmaIconKeys.CommonSearch24,
                    "Brush.IconSecondary",
                    "Brush.IconSecondary")
                {
                    Width = 18,
                    Height = 18,
                    IsHitTestVisible = false,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(searchIcon, 0);
                rowGrid.Children.Add(searchIcon);
            }
            else if (showStandardLabel)
            {
                var fieldLabel = new FxTextBlock
                {
                    Text = label,
                    FontWeight = FontWeight.Regular,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                fieldLabel.SetForegroundKey("TextSecondaryBrush");
                fieldLabel.SetFontSizeKey(FontKeys.Smaller);
                Grid.SetColumn(fieldLabel, 0);
                rowGrid.Children.Add(fieldLabel);
            }
            else if (_showLeadingSearchIcon)
            {
                var searchIcon = new GalvaRiaIcon(
                    FigmaIconKeys.CommonSearch24,
                    "Brush.IconSecondary",
                    "Brush.IconSecondary")
                {
                    Width = TrailingButtonIconSize,
                    Height = TrailingButtonIconSize,
                    IsHitTestVisible = false,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(searchIcon, 0);
                rowGrid.Children.Add(searchIcon);
            }

            // --- Value / Input frame ---
            var inputFrame = new FxPanel();

            // Starts hidden; search and exit modes both set it hidden as well, so the search box
            // is what shows the committed text.
            _valueText = new FxTextBlock
            {
                Text = "",
                FontWeight = FontWeight.Regular,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                IsHitTestVisible = false,
                IsVisible = false,
            };
            _valueText.SetForegroundKey("TextPrimaryBrush");
            _valueText.SetFontSizeKey(FontKeys.Smaller);

            // Transparent, borderless and unpadded so the card provides the only frame;
            // SuppressTextBoxStyles reinforces this against theme styles.
            _searchBox = new FxTextBox
            {
                Variant = FxTextBoxVariant.Default,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeight.Regular,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center,
                LineHeight = 18,
                TextAlignment = TextAlignment.Left,
                Padding = new Thickness(0),
                PlaceholderText = "请输入代码/名称/简拼",
                IsVisible = true,
            };
            _searchBox.SetControl(label + "搜索", "输入代码、名称或简拼搜索合约",
                AutomationControlType.Edit);
            _searchBox.SetForegroundKey("Brush.TextPrimary");
            _searchBox.SetFontSizeKey(FontKeys.Smaller);
            InputMethod.SetIsInputMethodEnabled(_searchBox, true);

            // Programmatic focus changes made while _isChangingBySelf is set do not switch
            // visuals.
            _searchBox.GotFocus += (_, __) =>
            {
                if (!_isChangingBySelf)
                    EnsureSearchModeVisualState();
            };

            // Order matters: locked fields only refresh the button; programmatic edits and hidden
            // controls are ignored; then suppression is checked before any search is queued.
            _searchBox.TextChanged += (_, __) =>
            {
                if (_isLocked)
                {
                    UpdateTrailingButtonState();
                    return;
                }

                // Checking IsVisible avoids opening the popup for text changes while the control
                // is not shown.
                if (!_isChangingBySelf && IsVisible)
                {
                    try
                    {
                        // Example: after committing "AB123" the box holds that text; a TextChanged
                        // with the same text returns early, but typing "AB1234" clears suppression
                        // and searches.
                        if (_suppressPopupUntilUserEdit)
                        {
                            if (string.Equals(_searchBox.Text ?? string.Empty, _suppressPopupText ?? string.Empty, StringComparison.Ordinal))
                            {
                                UpdateTrailingButtonState();
                                return;
                            }
                            _suppressPopupUntilUserEdit = false;
                            _suppressPopupText = null;
                        }

                        // Search visuals are entered only when the user is typing in the box; text
                        // arriving otherwise still queues a search.
                        if (_searchBox.IsFocused)
                            EnsureSearchModeVisualState();

                        QueueSearch(_searchBox.Text ?? "");
                        UpdateTrailingButtonState();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Trade.LogError($"{nameof(ContractSearchField)}.TextChanged failed: {ex}");
                    }
                }
            };

            // Keys typed inside the box reach OnNavigationKeyDown here, and also at card level
            // through the tunnel handler registered below.
            _searchBox.KeyDown += OnNavigationKeyDown;

            // Every focus loss schedules a delayed check rather than exiting at once, so clicks
            // into the popup do not end search mode.
            _searchBox.LostFocus += (_, __) =>
            {
                QueueLostFocusValidation();
            };

            inputFrame.Children.Add(_valueText);
            inputFrame.Children.Add(_searchBox);
            Grid.SetColumn(inputFrame, valueColumn);

            // --- Trailing action: lock icon by default, clear button while searching ---
            var rightPanel = new FxGrid
            {
                Width = TrailingButtonSize,
                Height = TrailingButtonSize,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            };

            // The compact style has no lock toggle, so _lockIconHost stays null and the lock
            // helpers skip it.
            _lockIconHost = _useCompactHeaderStyle ? null : BuildLockIcon();
            _closePopupButton = BuildClosePopupButton();
            if (_lockIconHost != null)
                rightPanel.Children.Add(_lockIconHost);
            rightPanel.Children.Add(_closePopupButton);
            Grid.SetColumn(rightPanel, trailingColumn);

            rowGrid.Children.Add(inputFrame);
            rowGrid.Children.Add(rightPanel);

            card.Child = rowGrid;

            // --- Card interactions ---
            card.PointerEntered += (_, __) => card.Background = Themes.Brushes["Brush.SurfaceHover"];
            // Restores the card's quinary surface brush, the same key set initially by
            // SetBackgroundKey.
            card.PointerExited += (_, __) => card.Background = Themes.Brushes["Brush.SurfaceQuinary"];
            // Tapping anywhere on the card, label and icons included, enters search mode.
            card.Tapped += (_, __) =>
            {
                EnterSearchMode();
            };

            // Handle KeyDown at card level in the tunnel phase
            card.AddHandler(KeyDownEvent, OnNavigationKeyDown, RoutingStrategies.Tunnel);

            return card;
        }

        /// <summary>
        /// Example column widths: standard with label gives 64, large margin, star, auto; no label
        /// but leading icon gives 12, 4, star, auto; neither gives 0, 0, star, auto; compact gives
        /// 26, star, auto.
        /// </summary>
        private ColumnDefinitions CreateCardColumnDefinitions(bool hasLabel)
        {
            if (_useCompactHeaderStyle)
            {
                return new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(CompactLeadingIconWidth)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                };
            }

            // A leading icon only appears when there is no label and the constructor asked for
            // one.
            var showLeadingIcon = !hasLabel && _showLeadingSearchIcon;
            return new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(hasLabel ? FieldLabelWidth : showLeadingIcon ? TrailingButtonIconSize : 0)),
                new ColumnDefinition(new GridLength(hasLabel
                    ? ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.MarginLg)
                    : showLeadingIcon ? 4 : 0)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            };
        }

        /// <summary>
        /// A null info passes, so contracts unknown to the quote list are not rejected here; the
        /// class check happens only for known contracts with a non-null filter.
        /// </summary>
        private bool IsContractAllowed(ContractInfo info)
        {
            return info == null || _allowedProductClasses == null ||
                   _allowedProductClasses.Contains(info.ProductClass);
        }

        /// <summary>
        /// Null or bad codes are rejected, and with no filter every valid code passes. Otherwise a
        /// matching ContractInfo decides, and only when none is found does the code's own
        /// ProductClass decide.
        /// </summary>
        private bool IsCodeAllowed(Code_F code)
        {
            if (code == null || code.IsBad || _allowedProductClasses == null)
                return code != null && !code.IsBad;

            // Calls the Code_F overload, which first requires the same exchange and then falls
            // back to a symbol-only lookup.
            var info = FindContractInfo(code);
            if (info != null)
                return IsContractAllowed(info);

            return _allowedProductClasses.Contains(code.ProductClass);
        }

        /// <summary>
        /// First looks for an entry on the same exchange matching instrument id or display code; if
        /// none, repeats the search by InstrumentId alone across all exchanges through the string
        /// overload.
        /// </summary>
        private static ContractInfo FindContractInfo(Code_F code)
        {
            var list = QuerySupport.ContractInfosFromQuotes;
            if (list == null)
                return null;

            return list.Find(c =>
                    c.Exchange == code.Exchange &&
                    (string.Equals(c.Symbol, code.InstrumentId, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(c.DisplayCode, code.DisplayCode, StringComparison.OrdinalIgnoreCase))) ??
                FindContractInfo(code.InstrumentId);
        }

        /// <summary>
        /// Clear button that shares the trailing slot with the lock toggle; it starts hidden and
        /// UpdateTrailingButtonState shows it only while searching with non-blank text.
        /// </summary>
        private FxButton BuildClosePopupButton()
        {
            var button = new FxButton
            {
                Variant = GalvaRiaButtonVariant.Ghost,
                Size = GalvaRiaControlSize.Small,
                Content = new FxBorder
                {
                    Width = TrailingButtonVisualSize,
                    Height = TrailingButtonVisualSize,
                    CornerRadius = new CornerRadius(8),
                    Background = GetOpacityBrush("Brush.TextPrimary", 0.08, "Brush.SurfacePrimary"),
                    Child = new GalvaRiaIcon(
                        FigmaIconKeys.CommonClose24,
                        "Brush.IconSecondary",
                        "Brush.IconPrimary")
                    {
                        Width = TrailingButtonIconSize,
                        Height = TrailingButtonIconSize,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
                Width = TrailingButtonSize,
                Height = TrailingButtonSize,
                MinWidth = TrailingButtonSize,
                MinHeight = TrailingButtonSize,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = Themes.Brushes["Brush.TextTertiary"],
                IsVisible = false,
                IsTabStop = false,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(button, "清空搜索内容");
            button.SetControl("清空合约搜索", "清空当前合约搜索内容", AutomationControlType.Button);
            // Clicking clears the text and starts a fresh empty search instead of leaving search
            // mode.
            button.Click += (_, __) => ClearSearchTextFromTrailingButton();
            // Marks the press handled so it does not bubble to the card's pointer handlers.
            button.PointerPressed += (_, e) => e.Handled = true;
            return button;
        }

        /// <summary>
        /// Empties the box without a TextChanged search and drops suppression, then explicitly
        /// reopens or refreshes an empty search and refocuses the box; locked fields ignore it.
        /// </summary>
        private void ClearSearchTextFromTrailingButton()
        {
            if (_isLocked)
                return;

            _isChangingBySelf = true;
            _searchBox.Text = string.Empty;
            _isChangingBySelf = false;
            _suppressPopupUntilUserEdit = false;
            _suppressPopupText = null;
            // Visuals are set before the search so the popup opens with the field already in
            // search state.
            EnsureSearchModeVisualState();
            QueueSearch(string.Empty);
            _searchBox.Focus();
            UpdateTrailingButtonState();
        }

        /// <summary>
        /// Toggle whose checked state mirrors IsLocked; UpdateLockIcon writes IsChecked back from
        /// _isLocked after every change.
        /// </summary>
        private FxToggleButton BuildLockIcon()
        {
            var icon = new FxToggleButton
            {
                Variant = FxToggleButtonVariant.Icon,
                IconKey = FigmaIconKeys.StatusUnlocked24,
                ActiveIconKey = FigmaIconKeys.CommonLock24,
                IconFillColorKey = "Brush.IconSecondary",
                ActiveIconFillColorKey = "Brush.TextBrand",
            };
            icon.Width = TrailingButtonSize;
            icon.Height = TrailingButtonSize;
            icon.MinWidth = TrailingButtonSize;
            icon.MinHeight = TrailingButtonSize;
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            icon.Cursor = HandCursor;
            icon.Focusable = false;
            icon.BorderThickness = new Thickness(0);

            ToolTip.SetTip(icon, "锁定合约（锁定后不可更改）");

            // Toggles through the IsLocked property so the full lock or unlock sequence runs; when
            // user unlock is not allowed, the click does nothing.
            icon.Click += (_, _) =>
            {
                if (!_allowUserUnlock)
                    return;

                IsLocked = !IsLocked;
            };

            return icon;
        }

        /// <summary>
        /// The null check covers calls made before BuildCard has created the text box.
        /// </summary>
        private void ApplyLockedState()
        {
            if (_searchBox == null)
                return;

            // Focus is moved to the top level before the box is disabled, so the box's LostFocus
            // check runs and the box does not keep focus while disabled.
            if (_isLocked && _searchBox.IsFocused)
                TopLevel.GetTopLevel(_searchBox)?.Focus();

            if (_isLocked)
            {
                HideSearchPopup();
                _isSearching = false;
            }

            // Disabled, read-only, unfocusable and not hit-testable together keep all input away
            // from the box while locked; unlocking reverses each.
            _searchBox.IsEnabled = !_isLocked;
            _searchBox.IsReadOnly = _isLocked;
            _searchBox.Focusable = !_isLocked;
            _searchBox.IsHitTestVisible = !_isLocked;
            if (_card != null)
                _card.Cursor = new Cursor(_isLocked ? StandardCursorType.Arrow : StandardCursorType.Ibeam);
        }

        /// <summary>
        /// Tries the theme's opacity variant of the brush, then the fallback key, then Transparent.
        /// </summary>
        private static IBrush GetOpacityBrush(string brushKey, double opacity, string fallbackBrushKey)
        {
            var effectBrushKey = Themes.SolidColorBrushes.MakeOpacityBrushKey(brushKey, opacity);
            if (Themes.Brushes.Contains(effectBrushKey))
                return Themes.Brushes[effectBrushKey];

            return Themes.Brushes.Contains(fallbackBrushKey)
                ? Themes.Brushes[fallbackBrushKey]
                : Brushes.Transparent;
        }

        /// <summary>
        /// Syncs the toggle with _isLocked, reapplies unlock interactivity, and swaps the trailing
        /// slot between toggle and clear button.
        /// </summary>
        private void UpdateLockIcon()
        {
            if (_lockIconHost != null)
                _lockIconHost.IsChecked = _isLocked;
            ApplyLockInteractivity();
            UpdateTrailingButtonState();
        }

        /// <summary>
        /// When user unlock is off, the toggle ignores hits, shows the default cursor and gets a
        /// tooltip saying the contract cannot be changed.
        /// </summary>
        private void ApplyLockInteractivity()
        {
            if (_lockIconHost == null)
                return;

            _lockIconHost.IsHitTestVisible = _allowUserUnlock;
            _lockIconHost.Cursor = _allowUserUnlock ? HandCursor : Cursor.Default;
            ToolTip.SetTip(_lockIconHost, _allowUserUnlock ? "锁定合约（锁定后不可更改）" : "修改单据时不可更换合约");
        }

        /// <summary>
        /// Exactly one of the two trailing controls is visible: the clear button when unlocked,
        /// searching and holding non-blank text, otherwise the lock toggle (when there is one).
        /// </summary>
        private void UpdateTrailingButtonState()
        {
            bool showClearButton = !_isLocked && _isSearching && !string.IsNullOrWhiteSpace(_searchBox?.Text);
            if (_closePopupButton != null)
                _closePopupButton.IsVisible = showClearButton;

            if (_lockIconHost != null)
                _lockIconHost.IsVisible = !showClearButton;
        }

        /// <summary>
        /// Adds styles local to this control that strip TextBox background, border, padding and min
        /// height and restyle the watermark, so theme TextBox styles do not draw a second frame
        /// inside the card.
        /// </summary>
        private void SuppressTextBoxStyles()
        {
            Styles.Add(new Avalonia.Styling.Style(x => x.OfType<TextBox>())
            {
                Setters =
                {
                    new Setter(TextBox.BackgroundProperty, Brushes.Transparent),
                    new Setter(TextBox.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TextBox.PaddingProperty, new Thickness(0)),
                    new Setter(TextBox.ForegroundProperty, Themes.Brushes["Brush.TextPrimary"]),
                    new Setter(MinHeightProperty, 0d),
                }
            });

            Styles.Add(new Avalonia.Styling.Style(x => x.OfType<TextBox>()
                .Template().OfType<TextBlock>().Name("PART_Watermark"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, Themes.Brushes["Brush.TextTertiary"]),
                    new Setter(TextBlock.FontSizeProperty, Themes.Fonts[FontKeys.Smaller]),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Regular),
                }
            });

            // Each entry adds a style for one selector variant, the first with no class, so the
            // template border element stays transparent and borderless in every listed state.
            string[] classes = ["", ":pointerover", ":focus", ":default", ":default:pointerover", ":default:focus", ":size-md", ":size-sm", ":search", ":search:pointerover", ":search:focus"];
            foreach (var cls in classes)
            {
                Styles.Add(new Avalonia.Styling.Style(x =>
                {
                    var sel = x.OfType<TextBox>();
                    if (!string.IsNullOrEmpty(cls))
                        sel = sel.Class(cls);
                    return sel.Template().OfType<Border>().Name("PART_BorderElement");
                })
                {
                    Setters =
                    {
                        new Setter(Border.BackgroundProperty, Brushes.Transparent),
                        new Setter(Border.BorderBrushProperty, Brushes.Transparent),
                        new Setter(Border.BorderThicknessProperty, new Thickness(0)),
                    }
                });
            }
        }

        /// <summary>
        /// Hides the popup and releases its host window; it does not unhook the text box or card
        /// handlers.
        /// </summary>
        public void Dispose()
        {
            _searchPopup.Hide();
            _searchPopup.ReleaseHostWindow();
            GC.SuppressFinalize(this);
        }

        private static readonly Cursor HandCursor = new Cursor(StandardCursorType.Hand);

    }
}
