using System.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Zallevia.RecordNow.WebUI.Pages;

/// <summary>
/// Error pages are never cached, so a stale status or request ID is not served to another request.
/// </summary>
[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
[IgnoreAntiforgeryToken]
public class ErrorModel : PageModel
{
    public string? RequestId { get; set; }

    public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);

    public int? StatusCode { get; set; }

    public bool IsNotFound => StatusCode == StatusCodes.Status404NotFound;

    public void OnGet(int? code = null)
    {
        StatusCode = code;
        // A not-found page is answered with its own status, also when /Error?code=404 is asked for
        // directly; any other code keeps whatever status the pipeline already set.
        if (IsNotFound)
        {
            Response.StatusCode = StatusCodes.Status404NotFound;
        }

        // The current activity ID is preferred so the shown ID matches distributed traces; the
        // connection trace identifier is the fallback.
        RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier;
    }

    /// <summary>
    /// Posts are routed to the same handler so a failed form submission can still render this page.
    /// </summary>
    public void OnPost(int? code = null) => OnGet(code);
}
