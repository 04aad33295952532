// Stands in for Panopto's SOAP services (RemoteRecorderManagement, SessionManagement and
// UserManagement): SOAP 1.1 over HTTPS, only the operations the Panopto wrappers call.
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using RemoteRecorderManagement;
using SessionManagement;
using UserManagement;

namespace Zallevia.Stubs;

/// <summary>
/// Reads the operation and its parameters from the SOAP body, answers from <see cref="StubData"/>
/// with the 001 data contracts written by DataContractSerializer, and answers a wrong user key,
/// password or auth code with a SOAP fault (HTTP 500).
/// </summary>
public static class PanoptoSoapStandIn
{
    private const string Tempuri = "http://tempuri.org/";
    private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";

    public static void MapPanoptoSoap(this WebApplication app, StubData data, string applicationKey, int maxPageSize)
    {
        var services = new (string Path, string Name, Func<PanoptoCaller, object> Operations)[]
        {
            ("/Panopto/PublicAPI/4.2/RemoteRecorderManagement.svc", "RemoteRecorderManagement", c => new RecorderOperations(data, c, maxPageSize)),
            ("/Panopto/PublicAPI/4.6/SessionManagement.svc", "SessionManagement", c => new SessionOperations(data, c, maxPageSize)),
            ("/Panopto/PublicAPI/4.2/UserManagement.svc", "UserManagement", c => new UserOperations(data, c)),
        };
        foreach (var (path, name, operations) in services)
        {
            // Every GET on this path, including ?wsdl, gets this fixed HTML page; the stub serves
            // no WSDL, unlike a WCF service with metadata publishing on.
            app.MapGet(path, () => Results.Content(
                $"<html><head><title>{name} Service</title></head><body><h1>{name} Service</h1>" +
                $"<p>You have created a service. Its metadata: <a href=\"{path}?wsdl\">{path}?wsdl</a></p></body></html>",
                "text/html"));
            app.MapPost(path, (HttpContext ctx) => DispatchAsync(ctx, data,
                operations(new PanoptoCaller(data, applicationKey, ctx.Request.Host.Host))));
        }
    }

    private static async Task DispatchAsync(HttpContext ctx, StubData data, object operations)
    {
        XElement? call;
        try
        {
            var envelope = await XDocument.LoadAsync(ctx.Request.Body, LoadOptions.None, ctx.RequestAborted);
            call = envelope.Root?.Element(XName.Get("Body", SoapNs))?.Elements().FirstOrDefault();
        }
        catch (XmlException)
        {
            call = null;
        }

        // The operation is chosen by the body element's name and the SOAPAction header is ignored,
        // whereas a WCF service dispatches on the action.
        var method = call is null ? null : operations.GetType().GetMethod(call.Name.LocalName,
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
        if (method is null)
        {
            await WriteAsync(ctx, 500, w => WriteFault(w, $"This stand-in does not answer '{call?.Name.LocalName}'."));
            return;
        }

        var args = method.GetParameters().Select(p => Read(call!.Element(XName.Get(p.Name!, Tempuri)), p.ParameterType)).ToArray();
        object? result;
        try
        {
            lock (data.Gate)
            {
                result = method.Invoke(operations, args);
            }
        }
        catch (TargetInvocationException ex) when (ex.InnerException is SoapFault fault)
        {
            await WriteAsync(ctx, 500, w => WriteFault(w, fault.Message));
            return;
        }

        await WriteAsync(ctx, 200, w =>
        {
            w.WriteStartElement(method.Name + "Response", Tempuri);
            if (method.ReturnType != typeof(void))
            {
                new DataContractSerializer(method.ReturnType, method.Name + "Result", Tempuri).WriteObject(w, result);
            }

            w.WriteEndElement();
        });
    }

    private static object? Read(XElement? element, Type type)
    {
        if (element is null)
        {
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        using var reader = element.CreateReader();
        return new DataContractSerializer(type, element.Name.LocalName, Tempuri).ReadObject(reader);
    }

    private static void WriteFault(XmlWriter w, string message)
    {
        w.WriteStartElement("s", "Fault", SoapNs);
        w.WriteStartElement("faultcode");
        w.WriteString("s:Client");
        w.WriteEndElement();
        w.WriteElementString("faultstring", message);
        w.WriteEndElement();
    }

    private static async Task WriteAsync(HttpContext ctx, int status, Action<XmlWriter> body)
    {
        var buffer = new MemoryStream();
        using (var w = XmlWriter.Create(buffer, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
        {
            w.WriteStartElement("s", "Envelope", SoapNs);
            w.WriteStartElement("s", "Body", SoapNs);
            body(w);
            w.WriteEndElement();
            w.WriteEndElement();
        }

        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "text/xml; charset=utf-8";
        await ctx.Response.Body.WriteAsync(buffer.ToArray());
    }

    /// <summary>One page of <paramref name="all"/>; the stand-in caps the page size, as a server may.</summary>
    internal static T[] Page<T>(IEnumerable<T> all, int maxNumberResults, int pageNumber, int maxPageSize)
    {
        var size = Math.Clamp(maxNumberResults <= 0 ? maxPageSize : maxNumberResults, 1, maxPageSize);
        return all.Skip(Math.Max(0, pageNumber) * size).Take(size).ToArray();
    }

    internal static DateTime Utc(DateTime value)
        => value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value.ToUniversalTime();
}

/// <summary>A failure the SOAP dispatcher answers as a SOAP fault.</summary>
public sealed class SoapFault(string message) : Exception(message);

/// <summary>
/// Checks a call's credentials: a stand-in user with the right password, or any user key with the
/// SSO auth code computed from the request's host and the stand-in's application key.
/// </summary>
public sealed class PanoptoCaller(StubData data, string applicationKey, string host)
{
    public StubUser? Authenticate(string? userKey, string? password, string? authCode)
    {
        var user = data.Users.FirstOrDefault(u => string.Equals(u.UserKey, userKey, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(authCode))
        {
            var expected = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(
                $"{userKey}@{host.ToLowerInvariant()}|{applicationKey.ToLowerInvariant()}"))).ToLowerInvariant();
            return string.Equals(authCode, expected, StringComparison.OrdinalIgnoreCase)
                ? user
                : throw new SoapFault("The auth code is not valid for this user key.");
        }

        return user is not null && user.Password == password
            ? user
            : throw new SoapFault("Invalid user key or password.");
    }
}

/// <summary>The RemoteRecorderManagement operations the wrappers call.</summary>
public sealed class RecorderOperations(StubData data, PanoptoCaller caller, int maxPageSize)
{
    public RemoteRecorder[] GetRemoteRecordersById(RemoteRecorderManagement.AuthenticationInfo auth, Guid[] remoteRecorderIds)
    {
        caller.Authenticate(auth?.UserKey, auth?.Password, auth?.AuthCode);
        return data.Recorders.Where(r => (remoteRecorderIds ?? []).Contains(r.Id)).Select(ToContract).ToArray();
    }

    public ListRecordersResponse ListRecorders(RemoteRecorderManagement.AuthenticationInfo auth,
        RemoteRecorderManagement.Pagination pagination, RecorderSortField sortBy)
    {
        caller.Authenticate(auth?.UserKey, auth?.Password, auth?.AuthCode);
        var all = data.Recorders.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase);
        return new ListRecordersResponse
        {
            PagedResults = PanoptoSoapStandIn.Page(all, pagination?.MaxNumberResults ?? 0, pagination?.PageNumber ?? 0, maxPageSize)
                .Select(ToContract).ToArray(),
            TotalResultCount = data.Recorders.Count,
        };
    }

    /// <summary>Books one session per recorder, or reports the booked sessions the window clashes with.</summary>
    public ScheduledRecordingResult ScheduleRecording(RemoteRecorderManagement.AuthenticationInfo auth, string name, Guid folderId,
        bool isBroadcast, DateTime start, DateTime end, RecorderSettings[] recorderSettings)
    {
        caller.Authenticate(auth?.UserKey, auth?.Password, auth?.AuthCode);
        (start, end) = (PanoptoSoapStandIn.Utc(start), PanoptoSoapStandIn.Utc(end));
        var recorderIds = (recorderSettings ?? []).Select(s => s.RecorderId).ToArray();
        if (end <= start || recorderIds.Length == 0)
        {
            throw new SoapFault("A recording needs a recorder and an end after its start.");
        }

        if (data.Folders.All(f => f.Id != folderId))
        {
            throw new SoapFault($"Folder {folderId} does not exist.");
        }

        if (recorderIds.FirstOrDefault(id => data.Recorders.All(r => r.Id != id)) is var unknown && unknown != Guid.Empty)
        {
            throw new SoapFault($"Recorder {unknown} does not exist.");
        }

        var clashes = Clashes(recorderIds, start, end, except: null);
        if (clashes.Length > 0)
        {
            return new ScheduledRecordingResult { ConflictsExist = true, ConflictingSessions = clashes };
        }

        var booked = recorderIds.Select(id => new StubSession
        {
            Id = Guid.NewGuid(), Name = name ?? "", RecorderId = id, FolderId = folderId, StartUtc = start, EndUtc = end,
        }).ToList();
        data.Sessions.AddRange(booked);
        return new ScheduledRecordingResult { SessionIDs = booked.Select(s => s.Id).ToArray() };
    }

    /// <summary>Moves a booked session's times, unless the new window clashes with another session on its recorder.</summary>
    public ScheduledRecordingResult UpdateRecordingTime(RemoteRecorderManagement.AuthenticationInfo auth, Guid sessionId,
        DateTime start, DateTime end)
    {
        caller.Authenticate(auth?.UserKey, auth?.Password, auth?.AuthCode);
        var session = data.Sessions.FirstOrDefault(s => s.Id == sessionId)
            ?? throw new SoapFault($"Session {sessionId} does not exist.");
        (start, end) = (PanoptoSoapStandIn.Utc(start), PanoptoSoapStandIn.Utc(end));
        if (end <= start)
        {
            throw new SoapFault("The end must be after the start.");
        }

        var clashes = Clashes([session.RecorderId], start, end, except: sessionId);
        if (clashes.Length > 0)
        {
            return new ScheduledRecordingResult { ConflictsExist = true, ConflictingSessions = clashes, SessionIDs = [sessionId] };
        }

        (session.StartUtc, session.EndUtc) = (start, end);
        return new ScheduledRecordingResult { SessionIDs = [sessionId] };
    }

    private ScheduledRecordingInfo[] Clashes(Guid[] recorderIds, DateTime start, DateTime end, Guid? except)
        => data.Sessions
            .Where(s => s.Id != except && recorderIds.Contains(s.RecorderId) && s.StartUtc < end && start < s.EndUtc)
            .Select(s => new ScheduledRecordingInfo { SessionID = s.Id, SessionName = s.Name, StartTime = s.StartUtc, EndTime = s.EndUtc })
            .ToArray();

    /// <summary>A recorder is Recording while one of its sessions is under way, else in its seeded state.</summary>
    private RemoteRecorder ToContract(StubRecorder r)
    {
        var now = DateTime.UtcNow;
        var sessions = data.Sessions.Where(s => s.RecorderId == r.Id).ToList();
        return new RemoteRecorder
        {
            Id = r.Id,
            Name = r.Name,
            ExternalId = r.ExternalId,
            State = sessions.Any(s => s.StartUtc <= now && now < s.EndUtc) ? RemoteRecorderState.Recording : r.State,
            Devices = r.Devices.Select(d => new RemoteRecorderDevice { DeviceType = d }).ToArray(),
            ScheduledRecordings = sessions.Select(s => s.Id).ToArray(),
        };
    }
}

/// <summary>The SessionManagement operations the wrappers call.</summary>
public sealed class SessionOperations(StubData data, PanoptoCaller caller, int maxPageSize)
{
    public Session[] GetSessionsById(SessionManagement.AuthenticationInfo auth, Guid[] sessionIds)
    {
        caller.Authenticate(auth?.UserKey, auth?.Password, auth?.AuthCode);
        return data.Sessions.Where(s => (sessionIds ?? []).Contains(s.Id)).Select(ToContract).ToArray();
    }

    /// <summary>The sessions that overlap the request's window, earliest first.</summary>
    public ListSessionsResponse GetSessionsList(SessionManagement.AuthenticationInfo auth, ListSessionsRequest request, string searchQuery)
    {
        caller.Authenticate(auth?.UserKey, auth?.Password, auth?.AuthCode);
        var from = request?.StartDate is { } s ? PanoptoSoapStandIn.Utc(s) : DateTime.MinValue;
        var to = request?.EndDate is { } e ? PanoptoSoapStandIn.Utc(e) : DateTime.MaxValue;
        var inWindow = data.Sessions.Where(x => x.StartUtc < to && from < x.EndUtc).OrderBy(x => x.StartUtc).ToList();
        return new ListSessionsResponse
        {
            Results = PanoptoSoapStandIn.Page(inWindow, request?.Pagination?.MaxNumberResults ?? 0,
                request?.Pagination?.PageNumber ?? 0, maxPageSize).Select(ToContract).ToArray(),
            TotalNumberResults = inWindow.Count,
        };
    }

    /// <summary>The shared folders and the caller's own personal folder.</summary>
    public ListFoldersResponse GetCreatorFoldersList(SessionManagement.AuthenticationInfo auth, ListFoldersRequest request, string searchQuery)
    {
        var user = caller.Authenticate(auth?.UserKey, auth?.Password, auth?.AuthCode);
        var folders = data.Folders.Where(f => f.Shared || f.Id == user?.PersonalFolderId).OrderBy(f => f.Name).ToList();
        return new ListFoldersResponse
        {
            Results = PanoptoSoapStandIn.Page(folders, request?.Pagination?.MaxNumberResults ?? 0,
                request?.Pagination?.PageNumber ?? 0, maxPageSize).Select(ToContract).ToArray(),
            TotalNumberResults = folders.Count,
        };
    }

    public Folder? GetPersonalFolderForUser(SessionManagement.AuthenticationInfo auth, Guid userId, bool allowCreation)
    {
        caller.Authenticate(auth?.UserKey, auth?.Password, auth?.AuthCode);
        var folderId = data.Users.FirstOrDefault(u => u.UserId == userId)?.PersonalFolderId;
        return data.Folders.Where(f => f.Id == folderId).Select(ToContract).FirstOrDefault();
    }

    public void DeleteSessions(SessionManagement.AuthenticationInfo auth, Guid[] sessionIds)
    {
        caller.Authenticate(auth?.UserKey, auth?.Password, auth?.AuthCode);
        data.Sessions.RemoveAll(s => (sessionIds ?? []).Contains(s.Id));
    }

    private Folder ToContract(StubFolder f) => new()
    {
        Id = f.Id,
        Name = f.Name,
        ParentFolder = f.ParentFolder,
        ChildFolders = data.Folders.Where(c => c.ParentFolder == f.Id).Select(c => c.Id).ToArray(),
    };

    private static Session ToContract(StubSession s)
    {
        var now = DateTime.UtcNow;
        return new Session
        {
            Id = s.Id,
            Name = s.Name,
            ExternalId = s.ExternalId,
            StartTime = s.StartUtc,
            Duration = (s.EndUtc - s.StartUtc).TotalSeconds,
            RemoteRecorderIds = [s.RecorderId],
            State = now < s.StartUtc ? SessionState.Scheduled : now < s.EndUtc ? SessionState.Recording : SessionState.Complete,
        };
    }
}

/// <summary>The UserManagement operation the wrappers call.</summary>
public sealed class UserOperations(StubData data, PanoptoCaller caller)
{
    public User? GetUserByKey(UserManagement.AuthenticationInfo auth, string userKey)
    {
        caller.Authenticate(auth?.UserKey, auth?.Password, auth?.AuthCode);
        return data.Users.Where(u => string.Equals(u.UserKey, userKey, StringComparison.OrdinalIgnoreCase))
            .Select(u => new User { UserId = u.UserId }).FirstOrDefault();
    }
}
