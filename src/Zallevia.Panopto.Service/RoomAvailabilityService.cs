/*
 * Decides whether a recorder can start recording at nowUtc, and for how long. It collects the
 * recorder's session ids, loads each session, and turns every session with a start and duration
 * into a UTC booking interval sorted by start. If a booking covers the current instant the room is
 * unavailable. Otherwise the gap to the next booking, or to the configured horizon, is compared
 * with the requested duration and a minimum partial slot. All work runs synchronously, and each
 * result is returned as an already completed task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zallevia.Panopto.Service.Domain;
using Zallevia.Panopto.Service.Interfaces;
using Zallevia.Panopto.Service.Interfaces.ApiWrappers;
using Zallevia.Panopto.Service.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Zallevia.Panopto.Service
{
    public sealed class RoomAvailabilityService : IRoomAvailabilityService
    {
        private readonly IRemoteRecorderManagementService _rrm;
        private readonly ISessionManagementService _sm;
        private readonly RecordNowOptions _options;
        private readonly ILogger<RoomAvailabilityService> _log;

        public RoomAvailabilityService(
            IRemoteRecorderManagementService rrm,
            ISessionManagementService sm,
            IOptions<RecordNowOptions> opts,
            ILogger<RoomAvailabilityService> log)
        {
            _rrm = rrm ?? throw new ArgumentNullException(nameof(rrm));
            _sm = sm ?? throw new ArgumentNullException(nameof(sm));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            // A null options wrapper and a null Value both throw here.
            _options = opts?.Value ?? throw new ArgumentNullException(nameof(opts));
        }

        public Task<RoomAvailabilityResult> GetAvailabilityAsync(
            string recorderName,
            DateTime nowUtc,
            TimeSpan requestedDuration,
            CancellationToken ct = default)
        {
            // A null id list counts as no sessions, so the room is then free up to the horizon.
            var sessionIds = _rrm.GetSessionsByRecorderName(recorderName) ?? Array.Empty<Guid>();

            var sessions = new List<SessionManagement.Session>();
            foreach (var sessionId in sessionIds)
            {
                // Cancellation is checked only between per-session lookups.
                ct.ThrowIfCancellationRequested();
                var found = _sm.GetSessionById(sessionId) ?? Array.Empty<SessionManagement.Session>();
                // A lookup that returns no session, or more than one, is skipped.
                if (found.Length == 1)
                    sessions.Add(found[0]);
            }

            // Sessions missing a start or a duration are dropped; each end is the start plus
            // Duration seconds.
            var bookings = sessions
                .Where(s => s.StartTime.HasValue && s.Duration.HasValue)
                .Select(s =>
                {
                    var start = s.StartTime!.Value.ToUniversalTime();
                    var end = start.AddSeconds(s.Duration!.Value);
                    return new { Start = start, End = end, Session = s };
                })
                .OrderBy(b => b.Start)
                .ToList();

            var horizon = nowUtc + _options.AvailabilityHorizon;

            // Tests each booking against the one-second interval starting at nowUtc; because the
            // list is sorted, the earliest such booking is chosen.
            var overlap = bookings.FirstOrDefault(b => _sm.IsOverlap(b.Start, b.End, nowUtc, nowUtc.Add(TimeSpan.FromSeconds(1))));
            if (overlap != null)
            {
                // The booking in progress is reported both as the blocker and as the next booking.
                var blocking = new RoomBookingSummary { StartUtc = overlap.Start, EndUtc = overlap.End, Description = overlap.Session.Name };
                return Task.FromResult(new RoomAvailabilityResult
                {
                    Decision = AvailabilityDecision.NotAvailable,
                    AvailableDuration = TimeSpan.Zero,
                    SlotStartUtc = nowUtc,
                    SlotEndUtc = nowUtc,
                    BlockingBooking = blocking,
                    NextBooking = blocking
                });
            }

            // Only bookings starting strictly after nowUtc count as next; with none, the window
            // runs to nowUtc plus AvailabilityHorizon.
            var nextBooking = bookings.FirstOrDefault(b => b.Start > nowUtc);
            var windowEndUtc = nextBooking is null ? horizon : nextBooking.Start;
            var gap = windowEndUtc - nowUtc;

            // Example: next booking in 10 minutes with MinimumPartialSlot of 15 minutes gives
            // NotAvailable, and that booking is reported as the blocker.
            if (gap <= TimeSpan.Zero || gap < _options.MinimumPartialSlot)
            {
                var none = new RoomAvailabilityResult
                {
                    Decision = AvailabilityDecision.NotAvailable,
                    AvailableDuration = TimeSpan.Zero,
                    SlotStartUtc = nowUtc,
                    SlotEndUtc = nowUtc,
                    BlockingBooking = nextBooking is null ? null : new RoomBookingSummary { StartUtc = nextBooking.Start, EndUtc = nextBooking.End, Description = nextBooking.Session.Name },
                    NextBooking = nextBooking is null ? null : new RoomBookingSummary { StartUtc = nextBooking.Start, EndUtc = nextBooking.End, Description = nextBooking.Session.Name }
                };
                return Task.FromResult(none);
            }

            AvailabilityDecision decision;
            TimeSpan available;
            // Example: a 45-minute gap with 30 requested gives Available for 30; with 60 requested
            // it gives partial availability for 45, ending at the next booking or the horizon.
            if (gap >= requestedDuration)
            {
                decision = AvailabilityDecision.Available;
                available = requestedDuration;
            }
            else
            {
                decision = AvailabilityDecision.AvailableForPartialTime;
                available = gap;
            }

            // BlockingBooking stays unset on both available outcomes.
            var result = new RoomAvailabilityResult
            {
                Decision = decision,
                AvailableDuration = available,
                SlotStartUtc = nowUtc,
                SlotEndUtc = nowUtc + available,
                NextBooking = nextBooking is null ? null : new RoomBookingSummary { StartUtc = nextBooking.Start, EndUtc = nextBooking.End, Description = nextBooking.Session.Name }
            };
            return Task.FromResult(result);
        }
    }
}
