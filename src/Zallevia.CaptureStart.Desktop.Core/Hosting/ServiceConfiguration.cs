using System.Security.Cryptography;
using Zallevia.CaptureStart.Desktop.Core.Setup;

namespace Zallevia.CaptureStart.Desktop.Core.Hosting;

/// <summary>
/// The settings each in-process host is started with, passed as its command line so they win over
/// any settings file beside the program. Both load this assembly as a hosting startup, so the
/// licence gate, the shared log and the lectern lookup are installed.
/// </summary>
public static class ServiceConfiguration
{
    public const string HostingStartupAssembly = "Zallevia.CaptureStart.Desktop.Core";

    /// <summary>A fresh random key for one start, shared by the API and the web front end.</summary>
    public static string NewApiKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// The API: this site and account in credentials mode, the registered recorder and folder,
    /// the timetable read from Panopto, and the lectern check against this PC's own addresses.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ForApi(LaunchContext ctx) => new Dictionary<string, string>
    {
        ["applicationName"] = "Zallevia.RecordNow.Api",
        ["hostingStartupAssemblies"] = HostingStartupAssembly,
        ["environment"] = "Production",
        ["urls"] = ctx.ApiBase,
        ["Authentication:Mode"] = "ApiKey",
        ["Auth:ApiKey"] = ctx.ApiKey,
        ["Panopto:BaseUrl"] = ctx.Settings.PanoptoBaseUrl ?? "",
        ["Panopto:RemoteRecorderManagementPath"] = PanoptoPaths.RemoteRecorderManagement,
        ["Panopto:SessionManagementPath"] = PanoptoPaths.SessionManagement,
        ["Panopto:SoapAuthMode"] = "UsernamePassword",
        ["Panopto:Username"] = ctx.Credentials.Username,
        ["Panopto:Password"] = ctx.Credentials.Password,
        ["Panopto:EmailDomain"] = ctx.Settings.EmailDomain ?? "",
        ["RecordNow:DefaultRecorderId"] = ctx.Settings.RecorderId?.ToString() ?? "",
        ["RecordNow:DefaultFolderId"] = ctx.Folder.Id.ToString(),
        ["RecordNow:DefaultFolderName"] = ctx.Folder.Name,
        ["RecordNow:HttpsRedirection"] = "false",
        ["RecordNow:LoopbackCallerIsThisMachine"] = "true",
        ["RecordNow:LecternPcCheck"] = (!ctx.Settings.SkipLecternPcCheck).ToString(),
        ["Timetable:Provider"] = "Panopto",
        ["Cors:AllowedOrigins:0"] = ctx.WebBase,
        ["CaptureStart:Lectern:MachineName"] = Environment.MachineName,
        ["CaptureStart:Lectern:RoomCode"] = ctx.Settings.RoomCode ?? "",
        ["CaptureStart:Lectern:RoomName"] = ctx.Settings.RoomName ?? "",
    };

    /// <summary>
    /// The web front end: Manual sign-in (the desktop has already signed in to Panopto), the API
    /// with the shared key, the registered recorder without device lookup, and the Panopto site for
    /// the page's "Open My Panopto Folder" link.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ForWeb(LaunchContext ctx) => new Dictionary<string, string>
    {
        ["applicationName"] = "Zallevia.RecordNow.WebUI",
        ["hostingStartupAssemblies"] = HostingStartupAssembly,
        ["environment"] = "Production",
        ["urls"] = ctx.WebBase,
        ["Authentication:Mode"] = "Manual",
        ["Authentication:AllowManualLoginInProduction"] = "true",
        ["RecordNowApi:AuthenticationMode"] = "ApiKey",
        ["RecordNowApi:BaseUrl"] = ctx.ApiBase,
        ["RecordNowApi:ApiKey"] = ctx.ApiKey,
        ["Panopto:BaseUrl"] = ctx.Settings.PanoptoBaseUrl ?? "",
        ["RecordNow:HttpsRedirection"] = "false",
        ["RecordNow:DefaultFolderName"] = ctx.Folder.Name,
        ["RecordNow:DeviceValidation:Enabled"] = "false",
        ["RecordNow:DeviceValidation:DefaultRecorderId"] = ctx.Settings.RecorderId?.ToString() ?? "",
    };

    public static string[] ToArgs(IReadOnlyDictionary<string, string> settings)
        => settings.Select(s => $"--{s.Key}={s.Value}").ToArray();
}
