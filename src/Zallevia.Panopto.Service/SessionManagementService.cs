/*
 * Runs SessionManagement operations, and one UserManagement lookup, as a single user. Every
 * SessionManagement call goes through Call, which opens the channel factory on first use, builds
 * credentials from the stored auth and runs the operation under the shared retry policy;
 * GetPersonalFolder does the same by hand for UserManagement. Listing sessions pages until the
 * reported total is held or a page comes back empty.
 */
using System.ServiceModel;
using Microsoft.Extensions.Options;
using SessionManagement;
using UserManagement;
using Zallevia.Panopto.Service.Interfaces;
using Zallevia.Panopto.Service.Interfaces.ApiWrappers;
using Zallevia.Panopto.Service.Settings;

namespace Zallevia.Panopto.Service;

/// <summary>
/// <see cref="ISessionManagementService"/> over Panopto's SessionManagement SOAP service (and
/// UserManagement for the personal folder), acting as one user, each call retried by
/// <see cref="PanoptoSoapRetry"/>. Disposing closes its channel factories.
/// </summary>
public sealed class SessionManagementService : ISessionManagementService
{
    /// <summary>Sessions asked for per page; a server may send fewer, and paging goes on until all are read.</summary>
    private const int PageSize = 100;

    private readonly PanoptoSoapAuth _auth;
    private readonly PanoptoOptions _options;
    private readonly IPanoptoBindingFactory _bindingFactory;
    private readonly PanoptoSoapRetry _retry;
    /// <summary>
    /// Null until Call or GetPersonalFolder first needs it; reused after that.
    /// </summary>
    private ChannelFactory<ISessionManagement>? _sessions;
    private ChannelFactory<IUserManagement>? _users;

    /// <summary>Signed in as <see cref="PanoptoSoapAuth.FromOptions"/> decides; the shape DI and the desktop use.</summary>
    public SessionManagementService(IOptions<PanoptoOptions> options, IPanoptoBindingFactory bindingFactory)
        : this(PanoptoSoapAuth.FromOptions(options.Value), options.Value, bindingFactory, null)
    {
    }

    /// <summary>Signed in as the given user; null retry options use the defaults.</summary>
    public SessionManagementService(
        PanoptoSoapAuth auth,
        PanoptoOptions options,
        IPanoptoBindingFactory bindingFactory,
        PanoptoSoapRetryOptions? retryOptions)
    {
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _bindingFactory = bindingFactory ?? throw new ArgumentNullException(nameof(bindingFactory));
        _retry = new PanoptoSoapRetry(retryOptions ?? new PanoptoSoapRetryOptions());
    }

    /// <summary>
    /// A null reply gives an empty array; null entries and other ids are dropped, so an unknown id
    /// gives an empty result.
    /// </summary>
    public Session[] GetSessionById(Guid sessionId)
        => (Call("GetSessionsById", (c, auth) => c.GetSessionsById(auth, [sessionId])) ?? [])
            .Where(s => s is not null && s.Id == sessionId)
            .ToArray();

    public Session[] GetSessionsInDateRange(DateTime fromUtc, DateTime toUtc)
    {
        var all = new List<Session>();
        // No page limit: only the return below ends the loop. With 250 sessions and pages of 100
        // it reads 100, 100 and 50, then stops at 250.
        for (var page = 0; ; page++)
        {
            var request = new ListSessionsRequest
            {
                StartDate = fromUtc,
                EndDate = toUtc,
                Pagination = new SessionManagement.Pagination { MaxNumberResults = PageSize, PageNumber = page },
            };
            var response = Call("GetSessionsList", (c, auth) => c.GetSessionsList(auth, request, null!));
            var results = response?.Results ?? [];
            all.AddRange(results.Where(s => s is not null));
            // An empty page also stops the loop, in case the total overstates what the server
            // sends; response! is reached only when results is non-empty, so it is never null
            // there.
            if (results.Length == 0 || all.Count >= response!.TotalNumberResults)
            {
                return all.ToArray();
            }
        }
    }

    /// <summary>
    /// Strict comparisons: windows that only touch, such as 9:00–10:00 and 10:00–11:00, do not
    /// overlap.
    /// </summary>
    public bool IsOverlap(DateTime firstStart, DateTime firstEnd, DateTime secondStart, DateTime secondEnd)
        => firstStart < secondEnd && secondStart < firstEnd;

    /// <summary>Asks UserManagement for the signed-in user by key, then SessionManagement for that user's folder.</summary>
    public Folder? GetPersonalFolder()
    {
        // UserManagement has its own contract, path and credential type, so it cannot go through
        // Call.
        _users ??= PanoptoSoapChannel.Factory<IUserManagement>(_options, _bindingFactory, _options.UserManagementPath);
        var user = _retry.Execute("GetUserByKey", () => PanoptoSoapChannel.Invoke(_users, c => c.GetUserByKey(
            new UserManagement.AuthenticationInfo { UserKey = _auth.UserKey, Password = _auth.Password, AuthCode = _auth.AuthCode },
            _auth.UserKey)));
        if (user is null || user.UserId == Guid.Empty)
        {
            return null;
        }

        return Call("GetPersonalFolderForUser", (c, auth) => c.GetPersonalFolderForUser(auth, user.UserId, false));
    }

    public Folder[] GetCreatorFolders(int maxResults)
    {
        var request = new ListFoldersRequest
        {
            Pagination = new SessionManagement.Pagination { MaxNumberResults = maxResults, PageNumber = 0 },
        };
        // Only page 0 is asked for, so at most maxResults folders come back; a null response gives
        // an empty array.
        return Call("GetCreatorFoldersList", (c, auth) => c.GetCreatorFoldersList(auth, request, null!))?.Results ?? [];
    }

    /// <summary>Deletes those of the sessions that pass <paramref name="which"/>; returns how many.</summary>
    internal int DeleteSessions(Guid[] sessionIds, Func<Session, bool> which)
    {
        // Sessions are read first so the predicate can judge them; ids the server does not return
        // are skipped and not counted.
        var doomed = (Call("GetSessionsById", (c, auth) => c.GetSessionsById(auth, sessionIds)) ?? [])
            .Where(s => s is not null && which(s))
            .Select(s => s.Id)
            .ToArray();
        if (doomed.Length > 0)
        {
            Call("DeleteSessions", (c, auth) => { c.DeleteSessions(auth, doomed); return true; });
        }

        // The count is of sessions sent for deletion, not one confirmed by the server.
        return doomed.Length;
    }

    public void Dispose()
    {
        foreach (var factory in new ICommunicationObject?[] { _sessions, _users })
        {
            if (factory is null)
            {
                continue;
            }

            // Close throws on a faulted channel; Abort then tears it down without the graceful
            // handshake.
            try { factory.Close(); } catch { factory.Abort(); }
        }
    }

    private T Call<T>(string operation, Func<ISessionManagement, SessionManagement.AuthenticationInfo, T> call)
    {
        _sessions ??= PanoptoSoapChannel.Factory<ISessionManagement>(
            _options, _bindingFactory, _options.SessionManagementPath!);
        var auth = new SessionManagement.AuthenticationInfo
        {
            UserKey = _auth.UserKey,
            Password = _auth.Password,
            AuthCode = _auth.AuthCode,
        };
        // A fresh AuthenticationInfo is built per call; if the retry policy runs the lambda again,
        // every attempt shares it.
        return _retry.Execute(operation, () => PanoptoSoapChannel.Invoke(_sessions, c => call(c, auth)));
    }
}
