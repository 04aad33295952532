using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Zallevia.CaptureStart.Desktop.Core.Panopto;

/// <summary>
/// The <c>LP=</c> gate: which PC a recorder accepts recordings from, and which PC this is.
/// A rig belongs to a room and only that room's lectern machine should schedule it.
/// </summary>
public static class LecternPcCheck
{
    /// <summary>
    /// The warning to show, or null when starting is fine: no recorder, no <c>LP=</c> on
    /// record, or this PC holds the named address. Comparison is case-insensitive after
    /// trimming each address.
    /// </summary>
    public static string? Warning(RecorderChoice? recorder, IReadOnlyCollection<string> thisPcAddresses)
    {
        // A whitespace-only LP= trims to empty and counts as no restriction.
        var lp = recorder?.LecternPc?.Trim();
        if (string.IsNullOrEmpty(lp)) return null;
        // Addresses are trimmed here too, so stray spaces on either side never cause a false
        // warning.
        if (thisPcAddresses.Any(ip => string.Equals(ip.Trim(), lp, StringComparison.OrdinalIgnoreCase))) return null;

        // With no address, "not on a network" explains the mismatch instead of an empty list.
        var here = thisPcAddresses.Count == 0 ? "not on a network" : string.Join(", ", thisPcAddresses);
        return $"This recorder only starts recordings from the PC at {lp} (its LP= setting in Panopto). This PC is {here}, " +
               "so Start will be refused here. Choose this room's own recorder, or ask your Panopto administrator to change its LP= setting.";
    }

    /// <summary>
    /// The IPv4 addresses this machine holds on a live, non-loopback interface - what a
    /// Panopto <c>LP=</c> machine is registered as. Empty when the interfaces cannot be read.
    /// </summary>
    public static IReadOnlyCollection<string> ThisPcAddresses()
    {
        try
        {
            // Only IPv4 is compared, so an LP= holding an IPv6 address never matches and always
            // warns.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString())
                .Distinct()
                .ToArray();
        }
        catch
        {
            // Any failure reading interfaces gives an empty list, which makes Warning treat this
            // PC as off the network.
            return Array.Empty<string>();
        }
    }
}
