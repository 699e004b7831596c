/*
 * Builds a small modal dialog that asks the user to accept the user agreement and privacy policy
 * before signing in. Inline links in the sentence open each document through
 * AiLoginAgreementReader. Only the confirm action calls Close(true). The cancel action is left to
 * the base class's Cancel behavior, and Escape calls Close() with no result, so true is passed
 * only on acceptance. GalvaRiaModalDialogWindow supplies the window frame and builds the footer
 * from the config given here.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using GalvaRia.UI;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace GalvaRia.Product.Login
{
    [SuppressMessage("Style", "IDE0055:Fix formatting", Justification = "GalvaRia formatting is owned by the local CSharpier formatter.")]
    internal sealed class AiLoginAgreementDialog : GalvaRiaModalDialogWindow
    {
        internal AiLoginAgreementDialog()
                : base("服务协议和隐私政策", null, 440, 144, false, GalvaRiaWindowCloseMode.Dispose, null, true)
        {
            // CenterOwner only takes effect when the dialog is shown with an owner window.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // The sentence is built from five inline children in a wrap panel so that the two link
            // buttons sit inside the text and wrap with it in the narrow dialog. Every piece is
            // vertically centered so the buttons line up with the plain text around them.
            FxWrapPanel content = new FxWrapPanel
                            {
                                            Children =
                                            {
                                                            new FxTextBlock
                                                            {
                                                                            Text = "登录前，请阅读并同意",
                                                                            VerticalAlignment = VerticalAlignment.Center
                                                            },
                                                            AiLoginAgreementReader.CreateLink(
                                                                            "《用户服务协议》",
                                                                            AiLoginAgreementReader.UserAgreementUri
                                                            ),
                                                            new FxTextBlock
                                                            {
                                                                            Text = "和",
                                                                            VerticalAlignment = VerticalAlignment.Center
                                                            },
                                                            AiLoginAgreementReader.CreateLink(
                                                                            "《隐私政策》",
                                                                            AiLoginAgreementReader.PrivacyPolicyUri
                                                            ),
                                                            new FxTextBlock
                                                            {
                                                                            Text = "。",
                                                                            VerticalAlignment = VerticalAlignment.Center
                                                            }
                                            }
                            };
            // Both footer actions use the Primary variant. Only the confirm action supplies
            // executeAsync; the cancel action depends entirely on the base class's Cancel
            // behavior.
            ConfigureStandardDialogContent(
                            content,
                            new GalvaRiaModalDialogFooterConfig(
                                            [
                                                            new GalvaRiaModalDialogActionConfig("不同意", behavior: GalvaRiaModalDialogActionBehavior.Cancel, variant: GalvaRiaButtonVariant.Primary),
                                                            new GalvaRiaModalDialogActionConfig("同意", variant: GalvaRiaButtonVariant.Primary, behavior: GalvaRiaModalDialogActionBehavior.Confirm, executeAsync: _ =>

                                            {
                                                // Closing with true is the single place where
                                                // acceptance is reported. The completed task
                                                // returning true then tells the footer that the
                                                // action finished.
                                                Close(true);
                                                return Task.FromResult(true);
                                            })
                                            ]
                            )
            );
        }

        /// <summary>
        /// Escape is marked handled and closes the dialog with no result before the base class sees
        /// the key. Every other key falls through to the base handling.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
                return;
            }
            base.OnKeyDown(e);
        }
    }
}
