/*
 * Builds a fixed-size, non-resizable modal dialog that shows four agreement sections in a
 * scrollable area above a right-aligned pair of buttons. Each section comes from CreateSection as
 * a title and body stack. The two button handlers are the only code that closes the dialog from
 * its content, and only the agree handler changes Accepted before closing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.Trade.Widgets.AccountOverview;
/// <summary>
/// 账户分析功能的用户服务协议弹窗。
/// </summary>
internal sealed class AccountAnalysisAgreementWindow : GalvaRiaModalDialogWindow
{
    /// <summary>
    /// Starts false and becomes true only in the agree button's handler, so rejecting or closing
    /// the window any other way leaves it false.
    /// </summary>
    internal bool Accepted
    {
        get;
        private set;
    }

    internal AccountAnalysisAgreementWindow()
        : base("账户分析用户服务协议", null!, width: 744, height: 608, canResize: false, closeMode: GalvaRiaWindowCloseMode.Dispose)
    {
        TitleAlignment = GalvaRiaWindowTitleAlignment.Left;
        // BuildContent runs once here, so the dialog's controls and button handlers exist as soon
        // as the window is constructed.
        WindowContent = BuildContent();
    }

    private Control BuildContent()
    {
        // The star row takes whatever height remains after the fixed 72-pixel button row, so the
        // buttons keep their size and only the text area shrinks or grows.
        var grid = new Grid { RowDefinitions = new RowDefinitions("*,72") };

        var contentPanel = new StackPanel { Margin = new Thickness(28, 18, 28, 20), Spacing = 16 };
        contentPanel.Children.Add(CreateSection(
            "第一条 总则",
            "账户分析用户服务协议（以下简称\"本协议\"）是示例科技有限公司（以下简称本公司）向示例交易终端用户(以下简称用户或您)提供的\"账户分析\"系统（以下简称本系统） 的使用等相关事项所订立的有效合约。本协议采用电子方式签署，用户通过网络页面点击同意或以其他方式选择接受本协议，即表示用户与示例交易终端已达成协议并接受本协议的全部内容。"));
        contentPanel.Children.Add(CreateSection(
            "第二条 定义",
            "1、账户分析，是指用户通过示例交易终端查询其在期货公司期货账户中的期货资产、交易记录等数据，示例交易终端将这部分数据进行加工处理后提供给用户的服务。\n具体功能目前包括：收益分析图表、成交明细查询、盈亏日历。后续如有增加，我们会在提供服务的页面进行提示，恕不另行通知。"));
        contentPanel.Children.Add(CreateSection(
            "第三条 权利义务",
            "1、需要您授权期货账户信息在登录交易账户的情况下，经您本人同意同步到软件特定功能模块中，并将相关数据处理后在示例交易终端上展示。\n2、您理解并同意，您通过本服务查询到的信息由指定期货公司提供，并经示例交易终端加工处理，您的实际账户信息仍以期货公司结算单为准。\n3、示例交易终端承诺，该服务并不保存您的账户口令。您的账户数据是在您登录交易账户的情况下，并经您本人同意的方式进行保存。\n4、示例交易终端承诺，您使用本服务过程中的资产和交易记录信息进行加密。保存的保密信息非因法律法规、监管机构要求外，不得对外披露。\n5、示例交易终端将尽最大可能在技术上保证本服务的安全、有效、正常运行，保证您能正常使用。\n6、示例交易终端负责向您提供本服务的咨询服务，您可以通过拨打000-00000000与示例交易终端联系，如需删除您提供的相关数据也可拨打上述客服电话。"));
        contentPanel.Children.Add(CreateSection(
            "第四条 风险提示",
            "1、本公司提供的账户分析功能，如期货成交明细、收益分析、盈亏数据等，存在数据缺失、数据计算不准确等可能性，本公司不保证该数据的完整、准确性，您应对依据本系统做出的判断承担全部责任。\n2、持仓、资金和行情交易信息的传递涉及到无线移动网络和互联网络，您所在位置、使用的机型及网络/通讯线路/服务系统繁忙或故障等原因均可能会造成行情的延时、停顿或中断风险。同时，由于互联网上黑客恶意攻击的存在，导致本公司互联网服务器有可能出现某些故障。在此情况下，建议您采用所开户期货公司的电话委托系统进行查询。\n3、在必要时，本公司无需事先通知即可终止提供本服务。"));

        // The vertical scroll bar appears only when the stacked sections are taller than the star
        // row, which is likely at the fixed 608 height given four long sections.
        var scrollViewer = new FxScrollViewer
        {
            Content = contentPanel,
            Margin = new Thickness(4),
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        Grid.SetRow(scrollViewer, 0);
        grid.Children.Add(scrollViewer);

        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 20, 0)
        };
        var rejectButton = new FxButton
        {
            Content = "拒绝",
            Variant = GalvaRiaButtonVariant.Secondary,
            Width = 90
        };
        var agreeButton = new FxButton
        {
            Content = "同意并继续",
            Variant = GalvaRiaButtonVariant.Primary,
            Width = 114
        };
        rejectButton.Click += (_, _) => Close();
        // Accepted is set before Close is called, so the flag already reads true by the time the
        // window has closed.
        agreeButton.Click += (_, _) =>
        {
            Accepted = true;
            Close();
        };
        buttonPanel.Children.Add(rejectButton);
        buttonPanel.Children.Add(agreeButton);
        Grid.SetRow(buttonPanel, 1);
        grid.Children.Add(buttonPanel);
        return grid;
    }

    /// <summary>
    /// Font size and color are applied through resource keys rather than fixed values, so titles
    /// and bodies follow the current theme; the body wraps to the available width with a fixed line
    /// height of 22.
    /// </summary>
    private static Control CreateSection(string title, string content)
    {
        var panel = new StackPanel { Spacing = 8 };
        var titleBlock = new FxTextBlock
        {
            Text = title,
            FontWeight = FontWeight.SemiBold
        };
        titleBlock.SetFontSizeKey(FontKeys.Normal);
        titleBlock.SetForegroundKey("Brush.TextPrimary");
        var contentBlock = new FxTextBlock
        {
            Text = content,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            LineHeight = 22
        };
        contentBlock.SetFontSizeKey(FontKeys.Small);
        contentBlock.SetForegroundKey("Brush.TextSecondary");
        panel.Children.Add(titleBlock);
        panel.Children.Add(contentBlock);
        return panel;
    }
}
