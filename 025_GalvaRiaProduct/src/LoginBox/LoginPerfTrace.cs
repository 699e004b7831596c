using System.Diagnostics;

namespace GalvaRia.Product.LoginBox;

/// <summary>
/// One login attempt's trace: its sequence number, who and what started it, and the time since it
/// began, put in front of each login log line.
/// </summary>
internal sealed class LoginPerfTrace
{
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

    public LoginPerfTrace(int sequence, string? userName, string triggerSource, bool isThirdLogin, bool isAccountPasswordLogin)
    {
        Sequence = sequence;
        UserName = userName;
        TriggerSource = triggerSource;
        IsThirdLogin = isThirdLogin;
        IsAccountPasswordLogin = isAccountPasswordLogin;
    }

    public int Sequence { get; }

    public string? UserName { get; private set; }

    public string TriggerSource { get; }

    public bool IsThirdLogin { get; }

    public bool IsAccountPasswordLogin { get; }

    public void UpdateUserName(string? userName) => UserName = userName;

    public string FormatMessage(string message)
        => $"[login#{Sequence} trigger={TriggerSource} user={UserName} elapsedMs={_stopwatch.ElapsedMilliseconds}] {message}";
}
