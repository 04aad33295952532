/*
 * Holds one process-wide ILicence in a settable static property that any code can read or replace.
 */
namespace Zallevia.CaptureStart.Desktop.Core.Licensing;

// ----------------------------------------------------------------
// Where the licence object lives.
// ----------------------------------------------------------------

public static class HostedLicence
{
    public static ILicence Current { get; set; }
}
