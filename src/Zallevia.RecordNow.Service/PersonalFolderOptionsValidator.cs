/*
 * Rejects RecordNow options that turn on personal-folder resolution while the Panopto
 * identity-provider application key is empty or whitespace. The options system calls Validate for
 * each RecordNowOptions instance, and the Panopto options are read once in the constructor.
 */
using Zallevia.Panopto.Service.Settings;
using Microsoft.Extensions.Options;

namespace Zallevia.RecordNow.Service;

public sealed class PersonalFolderOptionsValidator : IValidateOptions<RecordNowOptions>
{
    private readonly PanoptoOptions _panopto;

    public PersonalFolderOptionsValidator(IOptions<PanoptoOptions> panopto)
    {
        _panopto = panopto?.Value ?? throw new ArgumentNullException(nameof(panopto));
    }

    public ValidateOptionsResult Validate(string? name, RecordNowOptions options)
    {
        // With personal folders off, the key is not needed, so any key value, including none,
        // passes.
        if (!options.UsePersonalFolder)
            return ValidateOptionsResult.Success;

        if (string.IsNullOrWhiteSpace(_panopto.IdentityProviderApplicationKey))
        {
            return ValidateOptionsResult.Fail(
                "Panopto:IdentityProviderApplicationKey must be configured when RecordNow:UsePersonalFolder is true. " +
                "The SSO application key is required to compute per-user Panopto auth codes for personal-folder resolution. " +
                "Host application setting: Panopto__IdentityProviderApplicationKey");
        }

        return ValidateOptionsResult.Success;
    }
}
