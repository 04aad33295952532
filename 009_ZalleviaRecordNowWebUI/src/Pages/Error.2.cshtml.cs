using System.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Zallevia.RecordNow.WebUI.Pages;

[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
[IgnoreAntiforgeryToken]
public class ErrorModel : PageModel
{
    public string? RequestId { get; set; }

    public bool ShowRequestId => !string.IsNullOrWhiteSpace(RequestId);
    public bool IsNotFound { get; private set; }

    public void OnGet(int? statusCode)
    {
        // Any other status, or none, renders the generic failure text and keeps whatever status
        // the pipeline already set.
        IsNotFound = statusCode == StatusCodes.Status404NotFound;
        if (IsNotFound)
        {
            Response.StatusCode = StatusCodes.Status404NotFound;
        }

        // Prefers the current trace id so the shown reference matches telemetry; falls back to the
        // per-request identifier.
        RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier;
    }
}
