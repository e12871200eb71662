// Stand-in for the platform's GalvoVel account sign-in: no account is signed in on this device.
// Compiled into SheetCore.App (see SheetCore.App.csproj); License uses it for the account sign-in.
using SheetCore.App.Services;

namespace SheetCore.Stubs;

/// <summary>Account sign-in stand-in: always reports that no account is signed in.</summary>
public sealed class AccountSignInStandIn : IAccountSignIn
{
    public Task<string> SignInAsync() =>
        Task.FromException<string>(new AccountSignInException("no_account", "Auf diesem Gerät ist kein Konto angemeldet."));
}
