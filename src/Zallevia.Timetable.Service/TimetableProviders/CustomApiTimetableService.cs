/*
 * Fetches room timetable events from an HTTP API whose base address comes from CustomApiOptions
 * and is set on the injected HttpClient at construction. Only the room lookup is served: it sends
 * a GET to /timetable/room-events with the time bounds in round-trip format. A non-success status
 * raises InvalidOperationException carrying the status code and body. Otherwise the JSON array is
 * deserialized into TimetableEvent records.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zallevia.Timetable.Service.Domain;
using Zallevia.Timetable.Service.Interfaces;
using Zallevia.Timetable.Service.Settings;
using Microsoft.Extensions.Options;

namespace Zallevia.Timetable.Service.TimetableProviders
{
    public sealed class CustomApiTimetableService : ITimetableService
    {
        private readonly HttpClient _http;

        /// <summary>
        /// Shared across calls; Web defaults read camelCase JSON, and without a string enum
        /// converter RecordingProvision must arrive as its numeric value.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions =
            new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };

        public CustomApiTimetableService(HttpClient http, IOptions<CustomApiOptions> options)
        {
            _http = http ?? throw new ArgumentNullException(nameof(http));
            
            // new Uri throws UriFormatException unless BaseUrl is absolute; the relative path
            // built in GetEventsForRoomAsync resolves against this address.
            _http.BaseAddress = new Uri(options.Value.BaseUrl);
        }

        public Task<IReadOnlyList<TimetableEvent>> GetEventsAsync(
            TimetableQuery query,
            CancellationToken ct = default)
        {
            if (query is null) throw new ArgumentNullException(nameof(query));

            // This service is specialized and only suitable for the multi-room monitor.
            // It cannot efficiently query for different criteria like the general TimetableService.
            throw new NotSupportedException("CustomApiTimetableService only supports GetEventsForRoomAsync for monitoring.");
        }

        public async Task<IReadOnlyList<TimetableEvent>> GetEventsForRoomAsync(
            string roomCode,
            DateTime fromUtc,
            DateTime toUtc,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(roomCode))
                throw new ArgumentException("Room code is required.", nameof(roomCode));

            // Equal bounds are rejected too, so the window is never empty.
            if (toUtc <= fromUtc)
                throw new ArgumentException("toUtc must be after fromUtc.");

            // "O" gives round-trip ISO 8601 text (with a trailing Z for UTC-kind values), escaped
            // so ':' and '+' survive the query string.
            var url =
                $"/timetable/room-events" +
                $"?roomCode={Uri.EscapeDataString(roomCode)}" +
                $"&fromUtc={Uri.EscapeDataString(fromUtc.ToString("O"))}" +
                $"&toUtc={Uri.EscapeDataString(toUtc.ToString("O"))}";

            // Disposing the response after the body is read releases the connection.
            using var response = await _http.GetAsync(url, ct);

            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(ct);
                throw new InvalidOperationException(
                    $"Custom timetable API returned {(int)response.StatusCode}: {body}");
            }

            var events = await response.Content
                .ReadFromJsonAsync<List<TimetableEvent>>(JsonOptions, ct);

            // A JSON null body yields an empty list rather than null.
            return events ?? new List<TimetableEvent>();
        }
    }
}
