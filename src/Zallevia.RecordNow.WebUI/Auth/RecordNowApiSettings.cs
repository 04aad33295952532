/*
 * Bindable settings for calling the API, read from the RecordNowApi section. ApiKey is the default
 * mode, and Scopes is used to request delegated tokens in Entra mode.
 */
namespace Zallevia.RecordNow.WebUI.Auth;
public enum RecordNowApiAuthenticationMode
{
    ApiKey,
    Entra
}
public sealed class RecordNowApiSettings
{
    public const string SectionName = "RecordNowApi";
    public RecordNowApiAuthenticationMode AuthenticationMode { get; set; } = RecordNowApiAuthenticationMode.ApiKey;
    public string BaseUrl { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    public string[] Scopes { get; set; } = Array.Empty<string>();
    public int WarmupIntervalMinutes { get; set; } = 4;
}
