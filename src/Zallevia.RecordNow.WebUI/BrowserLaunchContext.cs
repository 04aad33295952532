using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace Zallevia.RecordNow.WebUI;

/// <summary>
/// Context stored in the HTTP session at launch. Holds the recorder identity
/// for the remainder of the journey; kept server-side, never client-resident.
/// </summary>
public sealed class BrowserLaunchContext {
    /// <summary>
    /// Optional simulated source IP captured at launch.
    /// </summary>
    public string? SimulatedSourceIp { get; set; }

    public Guid RecorderId { get; init; }
    public string TenantId { get; init; }
    public string Username { get; init; } = string.Empty;

    public string? RecorderName { get; set; }
    public string? RoomDisplayName { get; set; }
    /// <summary>
    /// Defaults to construction time; on Load, a stored value replaces it.
    /// </summary>
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// Stores the launch context as compact, camelCase web-default JSON under one fixed session key.
/// </summary>
public static class BrowserLaunchContextSession {
    private const string SessionKey = "ec_rn_browser_ctx";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) {
        WriteIndented = false
    };

    public static void Save(ISession session, BrowserLaunchContext ctx) {
        var json = JsonSerializer.Serialize(ctx, JsonOptions);
        session.SetString(SessionKey, json);
    }

    /// <summary>
    /// Returns null when nothing is stored or the JSON cannot be deserialized, so a corrupt entry
    /// is treated like a missing one.
    /// </summary>
    public static BrowserLaunchContext? Load(ISession session) {
        var json = session.GetString(SessionKey);
        if (string.IsNullOrWhiteSpace(json)) {
            return null;
        }

        try {
            return JsonSerializer.Deserialize<BrowserLaunchContext>(json, JsonOptions);
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Removes only this key; other session data stays.
    /// </summary>
    public static void Clear(ISession session) {
        session.Remove(SessionKey);
    }
}
