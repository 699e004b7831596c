/*
 * Creates hyperlink buttons for the two login agreement documents and opens the clicked document
 * in an owned browser window. Each button carries its target Uri in Tag. The shared click handler
 * reads that Uri back, finds the hosting Window and shows a dialog whose title is chosen by
 * comparing the Uri with the two known ones. The embedded browser's navigation predicate accepts
 * only those same two Uris, so these two properties define the whole set of agreement pages.
 */
using Avalonia.Controls;
using GalvaRia.CompositeControl;
using GalvaRia.Logging;
using GalvaRia.UI;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace GalvaRia.Product.Login
{
    [SuppressMessage("Style", "IDE0055:Fix formatting", Justification = "GalvaRia formatting is owned by the local CSharpier formatter.")]
    internal static class AiLoginAgreementReader
    {
        public static Uri UserAgreementUri { get; } =
                        new("https://agreements.example/license/user-agreement.html");

        public static Uri PrivacyPolicyUri { get; } =
                        new("https://agreements.example/license/privacy-policy.html");

        /// <summary>
        /// Storing the Uri in Tag lets one static handler serve every link without capturing state
        /// in a closure.
        /// </summary>
        internal static FxHyperlinkButton CreateLink(string text, Uri uri)
        {
            FxHyperlinkButton link = new FxHyperlinkButton
            {
                Content = text,
                Tag = uri,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            link.Click += OnLinkClick;
            return link;
        }

        /// <summary>
        /// The handler is async void because it is an event handler. The try/catch keeps any
        /// failure from escaping to the UI dispatcher, and only the exception type name and stack
        /// trace are logged.
        /// </summary>
        internal static async void OnLinkClick(
                        object? sender,
                        Avalonia.Interactivity.RoutedEventArgs e
        )
        {
            try
            {
                // Clicks from controls without a Uri Tag are ignored. A link that is not hosted
                // inside a Window also does nothing, because the reader window needs an owner.
                if (sender is not Control { Tag: Uri uri } control)
                {
                    return;
                }

                if (TopLevel.GetTopLevel(control) is not Window owner)
                {
                    return;
                }

                await OpenAsync(owner, uri);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(
                        "[AiLogin] agreement reader failed: " + ex.GetType().Name + "; stack=" + ex.StackTrace
                );
            }
        }

        internal static Task OpenAsync(Window owner, Uri uri)
        {
            return GalvaRiaWindow.ShowOwnedDialogAsync(CreateWindow(uri), owner);
        }

        internal static Window CreateWindow(Uri uri)
        {
            // Any Uri other than UserAgreementUri gets the privacy policy title.
            string title = uri == UserAgreementUri ? "用户服务协议" : "隐私政策";
            GalvaRiaBrowserView browser = GalvaRiaBrowserService.CreateView(
                            new GalvaRiaBrowserOptions(
                                            uri.AbsoluteUri,
                                            Title: title,
                                            Scenario: "LoginAgreement",
                                            SurfaceStyle: GalvaRiaBrowserSurfaceStyle.Default,
                                            NavigationPolicy: new GalvaRiaBrowserNavigationPolicy(
                                                            uri,
                                                            static _ => { },
                                                            target =>
                                                                            target == UserAgreementUri || target == PrivacyPolicyUri
                                            )
                            )
            );
            // The reader is a fixed window centered on its owner, with no minimize button.
            return new GalvaRiaWindow(title, browser, 720, 560)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowMinimizeButton = false
            };
        }
    }
}
