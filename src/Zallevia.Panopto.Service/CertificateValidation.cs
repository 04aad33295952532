/*
 * Optionally relaxes TLS server certificate checks through the process-wide ServicePointManager
 * callback. ApplyServerCertificatePolicy turns a setting and a base URL into a host scope and
 * passes it to AllowInsecureServerCertificateBypass. That method records the scope under a lock
 * and installs the callback at most once. Every later handshake goes through
 * CustomCertificateValidation, which reads the shared flag and host, extracts the request host
 * from the sender, and leaves the decision to ShouldAcceptCertificate. Nothing shown ever clears
 * the flag, so once enabled the bypass stays on and later calls only replace the scope.
 */
using System.Net;
using System.Net.Security;

namespace Zallevia.Panopto.Service;

public static class CertificateValidation
{
    /// <summary>
    /// Guards the flag, the scope and the one-time subscription so they change together.
    /// </summary>
    private static readonly object _gate = new();
    private static bool _callbackInstalled;
    private static bool _bypassEnabled;
    private static string? _bypassHost;

    public static void EnsureCertificateValidation()
    {
    }

    public static void ApplyServerCertificatePolicy(bool allowInvalidServerCertificate, string? panoptoBaseUrl, Action<string>? warn = null)
    {
        if (!allowInvalidServerCertificate)
        {
            return;
        }

        // An unparsable or relative URL yields a null host, which widens the bypass to all hosts.
        AllowInsecureServerCertificateBypass(panoptoHost: TryGetHost(panoptoBaseUrl), warn: warn);
    }

    public static void AllowInsecureServerCertificateBypass(string? panoptoHost = null, Action<string>? warn = null)
    {

        lock (_gate)
        {
            _bypassEnabled = true;
            // A blank host means no scope, so every host is covered; otherwise the host is trimmed
            // for the case-insensitive compare later.
            _bypassHost = string.IsNullOrWhiteSpace(panoptoHost) ? null : panoptoHost.Trim();
            (warn ?? Console.Error.WriteLine)($"[SECURITY] Panopto TLS server certificate validation bypass is ENABLED (host scope: {_bypassHost ?? "ALL HOSTS"}). This is insecure and must not be used in production.");

            // Repeat calls still update the scope and warn, but they skip subscribing, so the
            // handler is never added twice.
            if (_callbackInstalled)
            {
                return;
            }

            ServicePointManager.ServerCertificateValidationCallback += CustomCertificateValidation;
            _callbackInstalled = true;
        }
    }

    public static bool CustomCertificateValidation(object? sender, System.Security.Cryptography.X509Certificates.X509Certificate? cert, System.Security.Cryptography.X509Certificates.X509Chain? chain, SslPolicyErrors error)
    {

        return ShouldAcceptCertificate(error, _bypassEnabled, _bypassHost, TryGetSenderHost(sender));
    }

    internal static bool ShouldAcceptCertificate(SslPolicyErrors error, bool bypassEnabled, string? bypassHost, string? requestHost)
    {
        // Decision order: a clean chain is always accepted. With errors, the certificate is
        // accepted only if the bypass is on and either has no scope or matches the request host
        // case-insensitively. For example, scope "host" accepts "HOST", and an unknown (null)
        // request host is rejected.
        if (error == SslPolicyErrors.None)
        {
            return true;
        }
        if (!bypassEnabled)
        {
            return false;
        }
        if (bypassHost == null)
        {
            return true;
        }
        return requestHost != null && string.Equals(requestHost, bypassHost, StringComparison.OrdinalIgnoreCase);
    }

    internal static string? TryGetHost(string? url)
    {
        // Only absolute URLs give a host; relative, malformed or null input gives null.
        return !Uri.TryCreate(url, UriKind.Absolute, out var uri) ? null : uri.Host;
    }

    private static string? TryGetSenderHost(object? sender)
    {
        // Maps each kind of sender to a host name. A string that is not an absolute URI is taken
        // as the host itself, and any other sender gives null.
        return sender switch
        {
            HttpRequestMessage message => message.RequestUri?.Host,
            // ServicePointManager's callback is handed the web request being made.
            WebRequest request => request.RequestUri.Host,
            Uri uri => uri.Host,
            string text when Uri.TryCreate(text, UriKind.Absolute, out var uri) => uri.Host,
            string text => text,
            _ => null
        };
    }
}
