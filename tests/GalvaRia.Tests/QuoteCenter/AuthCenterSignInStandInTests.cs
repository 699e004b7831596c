using System.Net;
using System.Net.Sockets;
using GalvaRia.Interface.Auth;
using GalvaRia.Product.LoginBox;
using GalvaRia.QuoteCenter.Auth;
using GalvaRia.Stubs.SignInService;
using Xunit;

namespace GalvaRia.Tests.QuoteCenter;

/// <summary>
/// AuthCenter's account-and-password sign-in, with the password as the login windows send it, against
/// the sign-in stand-in on a free loopback port and the host handed out by the routing library's stand-in.
/// </summary>
/// <remarks>
/// Runs apart from the other tests: AuthCenter hands its HTTP callback to the process-wide device
/// fingerprint API, which DeviceFingerprintApiTests sets too.
/// </remarks>
[Collection(nameof(AuthCenterSignInStandInTests))]
public class AuthCenterSignInStandInTests : IClassFixture<AuthCenterSignInStandInTests.SignInStandIn>
{
    public sealed class SignInStandIn : IDisposable
    {
        private readonly SignInServer _server;

        public SignInStandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Kc9Router reads its setting once a process, so the port is in it before the first sign-in.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "config", "kc9-routing", "kc9-routing.enc.json"),
                $"{{ \"authHost\": \"127.0.0.1:{port}\" }}");
            _server = new SignInServer(port, Path.Combine(AppContext.BaseDirectory, "users.json"), _ => { });
            _server.Start();
        }

        public void Dispose() => _server.Dispose();
    }

    [Fact]
    public async Task AccountFromTheUsersFileGetsSessionAndPassport()
    {
        var authCenter = new AuthCenter(false);

        var result = await authCenter.AuthAsync("demo_trader", "Trader@2026".ConvertInPutPasswordToMd5Encry(), LoginType.Normal);

        Assert.Equal(0, result.Item1);
        Assert.Equal("700001", authCenter.UserId);
        Assert.Equal("demo_trader", authCenter.Account);
        Assert.NotEmpty(authCenter.SessionID);
        Assert.False(((AuthPassportV1)authCenter.UserPermission).IsExpired);
        Assert.NotEmpty(authCenter.GetAuthTokenPack());
    }

    [Fact]
    public async Task WrongPasswordGetsTheServiceRefusal()
    {
        var authCenter = new AuthCenter(false);

        var result = await authCenter.AuthAsync("demo_trader", "Trader@2025".ConvertInPutPasswordToMd5Encry(), LoginType.Normal);

        Assert.Equal((SignInServer.RefusedCode, SignInServer.RefusedMessage), (result.Item1, result.Item2));
        Assert.Empty(authCenter.UserId);
    }
}

[CollectionDefinition(nameof(AuthCenterSignInStandInTests), DisableParallelization = true)]
public class AuthCenterSignInStandInCollection;
