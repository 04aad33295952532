/*
 * Runs a synchronous SOAP call, retrying transient WCF communication failures with exponential
 * backoff. Execute loops until the call succeeds. Service faults and other non-transient
 * exceptions escape at once. Each transient failure either leads to a computed sleep and another
 * attempt or, at the attempt limit, is rethrown. Delays come from ComputeDelay. Messages go to the
 * ILogger when one is given and to Trace otherwise. The sleep function is injectable, so a caller
 * can substitute a fake that does not block.
 */
using Microsoft.Extensions.Logging;
using Zallevia.Panopto.Service.Settings;
using System.Diagnostics;
using System.ServiceModel;

namespace Zallevia.Panopto.Service;

public sealed class PanoptoSoapRetry
{
    private readonly PanoptoSoapRetryOptions _options;
    private readonly ILogger? _log;
    /// <summary>
    /// Defaults to Thread.Sleep, which blocks the calling thread for the whole delay.
    /// </summary>
    private readonly Action<TimeSpan> _sleep;

    public PanoptoSoapRetry(PanoptoSoapRetryOptions options, ILogger? log = null, Action<TimeSpan>? sleep = null)
    {
        _options = options ?? new PanoptoSoapRetryOptions();
        _log = log;
        _sleep = sleep ?? Thread.Sleep;
    }

    public T Execute<T>(string operationName, Func<T> action)
    {
        // When retry is disabled or MaxAttempts is not positive, the call is made once with no
        // retry.
        var attempts = _options.Enabled && _options.MaxAttempts > 0 ? _options.MaxAttempts : 1;
        var attempt = 1;

        while (true)
        {
            try
            {
                return action();
            }
            catch (Exception ex) when (IsTransient(ex))
            {
                // With MaxAttempts 3, attempts 1 and 2 sleep and retry, and attempt 3 rethrows.
                if (attempt >= attempts)
                {
                    // A single-attempt run rethrows without the exhausted log, since nothing was
                    // retried.
                    if (attempt > 1)
                    {
                        LogExhausted(operationName, attempt, ex);
                    }
                    // A bare throw keeps the original stack trace.
                    throw;
                }

                var delay = ComputeDelay(_options, attempt);
                LogRetry(operationName, attempt, attempts, delay, ex);
                if (delay > TimeSpan.Zero)
                {
                    _sleep(delay);
                }

                attempt++;
            }
        }
    }

    public void Execute(string operationName, Action action)
    {
        // Wraps the void action in a dummy bool so both overloads share one loop.
        Execute(operationName, () =>
        {
            action();
            return true;
        });
    }

    public static bool IsTransient(Exception ex)
    {
        // FaultException derives from CommunicationException, so it must be excluded before the
        // type test below; a SOAP fault is a service answer, not a transport failure.
        if (ex is FaultException)
        {
            return false;
        }

        return ex is TimeoutException
            or ServerTooBusyException
            or EndpointNotFoundException
            or ProtocolException
            or CommunicationException;
    }

    public static TimeSpan ComputeDelay(PanoptoSoapRetryOptions options, int attempt)
    {
        // A non-positive multiplier falls back to 1, which gives a constant delay.
        var multiplier = options.BackoffMultiplier <= 0 ? 1d : options.BackoffMultiplier;
        var capMs = Math.Max(0, options.MaxDelayMs);
        double baseMs;
        try
        {
            // The delay for attempt n is InitialDelayMs × multiplier^(n−1); for example, 500 ms
            // with ×2 gives 500, 1000 and 2000 ms for attempts 1 to 3.
            baseMs = options.InitialDelayMs * Math.Pow(multiplier, Math.Max(0, attempt - 1));
        }
        catch
        {
            baseMs = capMs;
        }

        // A negative result becomes 0. An infinite result or one above MaxDelayMs is clamped to
        // the cap, so a cap of 5000 stops the series above at 5000.
        if (double.IsNaN(baseMs) || baseMs < 0)
        {
            baseMs = 0;
        }

        if (double.IsInfinity(baseMs) || baseMs > capMs)
        {
            baseMs = capMs;
        }

        if (options.JitterMs > 0)
        {
            // Jitter is added after the cap, so the final delay can exceed MaxDelayMs by up to
            // JitterMs.
            baseMs += Random.Shared.Next(0, options.JitterMs + 1);
        }

        return TimeSpan.FromMilliseconds(baseMs);
    }

    private void LogRetry(string op, int attempt, int maxAttempts, TimeSpan delay, Exception ex)
    {
        var msg = $"[PanoptoSoapRetry] {op}: transient failure on attempt {attempt}/{maxAttempts} " +
                  $"({ex.GetType().Name}); retrying in {delay.TotalMilliseconds:0}ms.";
        // With a logger, a structured template with named placeholders is used; the preformatted
        // string only goes to Trace.
        if (_log is { } log)
        {
            log.LogWarning(
                "[PanoptoSoapRetry] {Operation}: transient failure on attempt {Attempt}/{MaxAttempts} ({ExceptionType}); retrying in {DelayMs}ms.",
                op,
                attempt,
                maxAttempts,
                ex.GetType().Name,
                delay.TotalMilliseconds);
            return;
        }
        Trace.WriteLine(msg);
    }

    private void LogExhausted(string op, int attempts, Exception ex)
    {
        var msg = $"[PanoptoSoapRetry] {op}: still failing after {attempts} attempt(s) " +
                  $"({ex.GetType().Name}); giving up.";
        if (_log is { } log)
        {
            log.LogError(ex, "[PanoptoSoapRetry] {Operation}: still failing after {Attempts} attempt(s) ({ExceptionType}); giving up.", op, attempts, ex.GetType().Name);
            return;
        }
        Trace.WriteLine(msg);
    }
}
