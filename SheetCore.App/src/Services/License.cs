using SheetCore.Stubs;
namespace SheetCore.App.Services;

/// <summary>The licence of this device as the licence server granted it.</summary>
public sealed record LicenseInfo(
    bool Valid, string? Error, bool Trial = false, string? Company = null, string? Label = null,
    string? Key = null, DateOnly? Expires = null);

/// <summary>The licence server. A refusal comes back as an invalid <see cref="LicenseInfo"/>
/// whose Error gives the reason.</summary>
public interface ILicenseServer
{
    Task<LicenseInfo> ActivateAsync(string key, string device, string version);

    /// <summary>Activation for a signed-in account; with several licences and no
    /// <paramref name="choice"/> the answer holds the options instead of the info.</summary>
    Task<License.AccountActivation> ActivateAccountAsync(string accountToken, string device, string version, string? choice);
}

/// <summary>The platform's account sign-in: gives an account token or throws
/// <see cref="AccountSignInException"/>.</summary>
public interface IAccountSignIn
{
    Task<string> SignInAsync();
}

/// <summary>Sign-in failed; <see cref="Code"/> is e.g. "canceled" or "no_account".</summary>
public sealed class AccountSignInException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>Licence check and activation. Only an answer of the licence server makes a licence
/// valid; nothing is derived from the key locally.</summary>
public static class License
{
    /// <summary>The licence server; the stand-in in stubs/Licensing refuses every activation.</summary>
    private static readonly ILicenseServer Server = new LicenseServerStandIn();
    private static readonly IAccountSignIn AccountSignIn = new AccountSignInStandIn();

    // The licence the server granted in this session.
    private static LicenseInfo? _granted;

    /// <summary>The device the licence is bound to.</summary>
    public static string MyDevice => Platform.Current.DeviceId;

    /// <summary>The device's licence; invalid as long as the server has granted none.</summary>
    public static LicenseInfo Current() => _granted ?? new LicenseInfo(false, "Noch nicht aktiviert.");

    /// <summary>The key as 5 groups of 5 upper-case characters, or "" when the text is not 25 ASCII
    /// letters and digits (spaces and dashes are ignored).</summary>
    public static string NormalizeKey(string text)
    {
        var chars = text.Where(c => !char.IsWhiteSpace(c) && c != '-').Select(char.ToUpperInvariant).ToArray();
        if (chars.Length != 25 || !chars.All(char.IsAsciiLetterOrDigit)) return "";
        return string.Join("-", Enumerable.Range(0, 5).Select(i => new string(chars, i * 5, 5)));
    }

    /// <summary>Asks the licence server to activate <paramref name="key"/>; throws with the
    /// server's reason when it refuses.</summary>
    public static async Task<LicenseInfo> ActivateAsync(string key, string version)
    {
        var norm = NormalizeKey(key);
        if (norm.Length == 0) throw new InvalidOperationException("Der Produktschlüssel hat 25 Zeichen (5 Gruppen zu je 5).");
        return Accept(await Server.ActivateAsync(norm, MyDevice, version));
    }

    /// <summary>Activation with the signed-in account. A <paramref name="choice"/> among the options
    /// of <paramref name="previous"/> reuses that sign-in.</summary>
    public static async Task<AccountActivation> ActivateWithAccountAsync(string version, AccountActivation? previous, string? choice)
    {
        var token = previous?.AccountToken ?? await AccountSignIn.SignInAsync();
        var result = await Server.ActivateAccountAsync(token, MyDevice, version, choice);
        if (result.Info is { } info) Accept(info);
        return result with { AccountToken = token };
    }

    private static LicenseInfo Accept(LicenseInfo info)
    {
        if (!info.Valid) throw new InvalidOperationException(info.Error ?? "Die Aktivierung wurde abgelehnt.");
        return _granted = info;
    }

    /// <summary>The answer to an account activation: the licence, or the licences to choose from
    /// (reference, label, free seats).</summary>
    public sealed record AccountActivation(LicenseInfo? Info, IReadOnlyList<(string Reference, string Label, int Free)> Options)
    {
        internal string? AccountToken { get; init; }
    }
}
