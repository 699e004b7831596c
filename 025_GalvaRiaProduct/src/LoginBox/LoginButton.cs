using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using GalvaRia.UI;

namespace GalvaRia.Product.LoginBox;

/// <summary>
/// The login box's main button. The pressable area is a border, so its PointerPressed reaches the
/// login box; while a login runs it shows the loading text and takes no presses.
/// </summary>
internal sealed class LoginButton : UserControl
{
    private const string NormalText = "登录";
    private const string LoadingText = "登录中…";
    private readonly FxTextBlock _text;
    private bool _loginEnable;
    private bool _isLoading;

    public LoginButton()
    {
        ThemeMetricAutoBinder.EnableFor(this);
        this.SetControl(NormalText, NormalText, AutomationControlType.Button);
        _text = new FxTextBlock
        {
            Text = NormalText,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _text.SetForegroundKey("Brush.TextInverse");
        LoginAreaButton = new FxBorder
        {
            Height = 36,
            CornerRadius = new CornerRadius(4),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = _text,
        };
        LoginAreaButton.SetBackgroundKey("Brush.BrandPrimary");
        Content = LoginAreaButton;
        Refresh();
    }

    /// <summary>The area whose presses start a login.</summary>
    public FxBorder LoginAreaButton { get; }

    /// <summary>Whether the inputs allow a login now.</summary>
    public bool LoginEnable
    {
        get => _loginEnable;
        set
        {
            _loginEnable = value;
            Refresh();
        }
    }

    public void SwitchToLoading()
    {
        _isLoading = true;
        Refresh();
    }

    public void SwitchToNormal()
    {
        _isLoading = false;
        Refresh();
    }

    private void Refresh()
    {
        _text.Text = _isLoading ? LoadingText : NormalText;
        LoginAreaButton.IsEnabled = _loginEnable && !_isLoading;
        LoginAreaButton.Opacity = LoginAreaButton.IsEnabled ? 1 : 0.5;
    }
}

/// <summary>The animation shown while a login is under way.</summary>
internal sealed class LoginDataFlowLoadingControl : UserControl
{
    private readonly ProgressBar _progress = new()
    {
        Height = 4,
        Minimum = 0,
        Maximum = 1,
        Margin = new Thickness(0, 16, 0, 8),
    };

    public LoginDataFlowLoadingControl()
    {
        Content = _progress;
    }

    public void Start() => _progress.IsIndeterminate = true;

    public void Stop() => _progress.IsIndeterminate = false;
}
