/*
 * Provides the login password field: an IconInput that wraps a WaterMarkTextBox with placeholder
 * text, accessibility names and masked input. The constructor hides buttons in the inner TextBox's
 * template and applies login styling to both the inner box and this wrapper. It then sets '*' as
 * the mask and turns on AsciiPasswordInputBehavior for the inner TextBox. Text reads and writes
 * straight through to the inner text box.
 */
using System.Linq;

using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;

using GalvaRia.UI;

namespace GalvaRia.Product.LoginBox;
public class PasswordTextBox : IconInput
{
    public string Text 
    { 
        get => textBox.Text; 
        set => textBox.Text =value;
    }

    /// <summary>
    /// MaxLength caps input at 50 characters.
    /// </summary>
    public WaterMarkTextBox textBox = new WaterMarkTextBox
    {
        VerticalContentAlignment = VerticalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,

        Text = "",
        MaxLength = 50
    };

    public PasswordTextBox()
    {
        textBox.SetMarkContent("请输入密码");
        this.SetControl("登录密码输入框", "输入登录密码", AutomationControlType.Edit);
        textBox.TxtMain.SetControl("密码", "请输入登录密码", AutomationControlType.Edit);
        Margin = new Thickness(0);

        // The selector matches every Button inside the inner TextBox's template. Each one is made
        // invisible, zero-sized, fully transparent and excluded from hit testing, so it can
        // neither show nor take clicks.
        textBox.TxtMain.Styles.Add(new Style(x => x.OfType<TextBox>().Template().OfType<Button>())
        {
            Setters =
            {
                new Setter(IsVisibleProperty, false),
                new Setter(IsHitTestVisibleProperty, false),
                new Setter(WidthProperty, 0d),
                new Setter(HeightProperty, 0d),
                new Setter(OpacityProperty, 0d),
            },
        });
        RepaintByImageKey(textBox, FigmaIconKeys.CommonLock24,"");

        textBox.ApplyModernLoginStyle();
        ApplyModernLoginStyle();
        textBox.TxtMain.PasswordChar = '*';
        GalvaRia.CompositeControl.AsciiPasswordInputBehavior.SetIsEnabled(textBox.TxtMain, true);
    }
}
