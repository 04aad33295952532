// Stands in for the Zallevia licence server, and always refuses: every api/licence/... call gets
// 403 with a refusal message, whatever is sent. It never grants a licence.
namespace Zallevia.Stubs;

public static class LicenceStandIn
{
    public const string Refusal = "This site has no Capture Start licence on this licence server. Please contact your IT team.";

    public static void MapLicence(this WebApplication app)
        => app.Map("/api/licence/{**rest}", () => Results.Json(
            new { granted = false, reason = "NotLicensed", message = Refusal }, statusCode: StatusCodes.Status403Forbidden));
}
