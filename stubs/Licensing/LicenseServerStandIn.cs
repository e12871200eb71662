// Stand-in for the PeldevioOffice licence server (activation by product key or by account).
// There is no licence server here: every activation is refused, so no licence ever becomes valid.
// Compiled into SheetCore.App (see SheetCore.App.csproj); License asks it for every activation.
using SheetCore.App.Services;

namespace SheetCore.Stubs;

/// <summary>Licence server stand-in: refuses every activation.</summary>
public sealed class LicenseServerStandIn : ILicenseServer
{
    public const string Refusal = "Der Lizenzserver hat die Aktivierung abgelehnt: Dieser Schlüssel ist für dieses Gerät nicht freigegeben.";

    public Task<LicenseInfo> ActivateAsync(string key, string device, string version) =>
        Task.FromResult(new LicenseInfo(false, Refusal));

    public Task<License.AccountActivation> ActivateAccountAsync(string accountToken, string device, string version, string? choice) =>
        Task.FromResult(new License.AccountActivation(
            new LicenseInfo(false, "Der Lizenzserver hat die Aktivierung abgelehnt: Für dieses Konto ist keine Lizenz hinterlegt."), []));
}
