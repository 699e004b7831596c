using GalvaRia.Product.Login;
using GalvaRia.Tests.UI;
using Xunit;

namespace GalvaRia.Tests.Product;

public class AiLoginViewTests
{
    private static AiLoginPreferences Saved(int savedPasswordLength) => new()
    {
        Account = "13800000000",
        RememberPassword = true,
        AutoLogin = true,
        SavedPasswordLength = savedPasswordLength
    };

    [Fact]
    public void AutoLoginIsPendingOnlyWithTheSavedCredentialAndTheAgreementAndUntickingRememberClearsIt()
    {
        HeadlessSession.Run(() =>
        {
            var view = new AiLoginView();
            view.ApplyPreferences(Saved(8));
            view.SetPrivacyConsent(false);
            Assert.False(view.AutomaticLoginPending);
            view.SetPrivacyConsent(true);
            Assert.True(view.AutomaticLoginPending);

            // A typed password replaces the saved credential.
            view.PasswordInput.Text = "secret";
            Assert.False(view.AutomaticLoginPending);

            // Without a saved password length there is no credential to log in with.
            view.ApplyPreferences(Saved(0));
            Assert.True(view.AutoLogin);
            Assert.False(view.AutomaticLoginPending);

            view.ApplyPreferences(Saved(8));
            view.RememberInput.IsChecked = false;
            Assert.False(view.AutoLogin);
            Assert.False(view.UseSavedCredential);
            // Ticking auto-login again ticks remember, but the dropped credential stays dropped.
            view.AutoLoginInput.IsChecked = true;
            Assert.True(view.RememberPassword);
            Assert.False(view.AutomaticLoginPending);
        });
    }
}
