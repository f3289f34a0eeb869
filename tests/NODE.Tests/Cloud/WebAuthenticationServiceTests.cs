/*
 * Registers, signs in and refreshes a token against a fresh WebApiStandIn. Every call goes through
 * one scoped IWebAuthenticationService, so the stored login info is shared between the calls.
 */
using Microsoft.Extensions.DependencyInjection;
using NODE.Core.Models.Authentication;
using NODE.Infrastructure.Services;

namespace NODE.Tests.Cloud;

public class WebAuthenticationServiceTests : IDisposable
{
    private readonly WebApiStandIn _standIn = new();

    [Fact]
    public async Task RegistersSignsInIsRefusedAWrongPasswordAndRefreshesTheStoredToken()
    {
        using var services = _standIn.Services();
        using var scope = services.CreateScope();
        var authentication = scope.ServiceProvider.GetRequiredService<IWebAuthenticationService>();

        var (registered, userId) = await authentication.CreateUserAsync(new RegisterModel { Email = "ada@example.com", Password = "secret-123" });
        Assert.True(registered);
        Assert.True(Guid.TryParse(userId, out _));

        Assert.Equal((true, userId), await authentication.LoginAsync(new LoginModel { Email = "ada@example.com", Password = "secret-123" }));
        // A refused sign-in returns false with an empty user id rather than throwing.
        Assert.Equal((false, ""), await authentication.LoginAsync(new LoginModel { Email = "ada@example.com", Password = "secret-124" }));

        // Captured before the refresh so the old tokens can be compared with the new ones.
        var signedIn = await authentication.GetLoginInfo();
        Assert.True(await authentication.RefreshTokenAsync());
        var refreshed = await authentication.GetLoginInfo();
        Assert.Equal(userId, refreshed!.UserId);
        // Both tokens must change while the user id stays the same.
        Assert.NotEqual(signedIn!.AccessToken, refreshed.AccessToken);
        Assert.NotEqual(signedIn.RefreshToken, refreshed.RefreshToken);
    }

    public void Dispose() => _standIn.Dispose();
}
