// Stand-in for the app's own servers, which cannot be had here: the session API under /api
// (SessionApiClient, AvatarSessionClient, AzureBrokerClient, AppLogService, AppUpdateService,
// GuestEntitlementService), the portal API (PortalApiClient; same /api root, so one address serves
// both), the SignalR hub /hubs/session (SessionHub.cs) and the web pages the app links (invite
// landing, video embed, avatar bridge and stream, portal welcome). Written from those callers only;
// in memory (Store.cs). Translation only marks the text with its target language; the speech token
// is random. Start: dotnet run --project stubs/Backend -- --urls http://127.0.0.2:5080
// Options: --guest-session-limit, --guest-minute-limit, --guest-telehealth-minute-limit (counts: 0 allows none),
// --minimum-version, --download-url, --avatar-workers (how many avatar sessions may run at once; 0 = no avatar).
using System.Text.Json;
using LannoVio.Stubs.Backend;
using Microsoft.AspNetCore.SignalR;

BackendHost.Create(args).Run();

namespace LannoVio.Stubs.Backend
{
    public static class BackendHost
    {
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            // ApiSettings replaces localhost and 127.0.0.1, so the default is another loopback address.
            if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.2:5080");
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            builder.Services.AddSingleton<Store>();
            builder.Services.AddSignalR();
            var app = builder.Build();
            var store = app.Services.GetRequiredService<Store>();
            var hub = app.Services.GetRequiredService<IHubContext<SessionHub>>();
            var minimumVersion = app.Configuration["minimum-version"] ?? "1.0";
            var downloadUrl = app.Configuration["download-url"] ?? "";

            // The hub takes only a live session access token.
            app.Use(async (ctx, next) =>
            {
                if (ctx.Request.Path.StartsWithSegments("/hubs/session"))
                    lock (store.Gate)
                        if (store.Participant(ctx.Request.Query["access_token"]) is null)
                        {
                            ctx.Response.StatusCode = 401;
                            return;
                        }
                await next();
            });
            app.MapHub<SessionHub>("/hubs/session");

            var api = app.MapGroup("/api");
            MapSessions(api, store, hub);
            MapServices(api, store, minimumVersion, downloadUrl, int.TryParse(app.Configuration["avatar-workers"], out var workers) ? workers : int.MaxValue);
            MapPortal(api, store);
            MapPages(app, store);
            return app;
        }

        private static string? Bearer(HttpContext ctx)
        {
            var header = ctx.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
        }

        /// <summary>The caller's participant when its bearer token belongs to this session.</summary>
        private static Participant? Caller(Store store, HttpContext ctx, Guid sessionId) =>
            store.Participant(Bearer(ctx)) is { } p && p.Session.Id == sessionId ? p : null;

        private static IResult Limit((string Code, string Title) limit) =>
            Results.Json(new { code = limit.Code, title = limit.Title }, statusCode: 402);

        private static object Summary(Session s) =>
            new { sessionId = s.Id, title = s.Title, mode = s.Mode ?? "SharedDevice", createdUtc = s.CreatedUtc, endedUtc = s.EndedUtc };

        private static void MapSessions(RouteGroupBuilder api, Store store, IHubContext<SessionHub> hub)
        {
            api.MapPost("sessions/create", (CreateSession r) =>
            {
                lock (store.Gate)
                {
                    var session = new Session
                    {
                        Title = r.Title, Mode = r.Mode, OrgId = r.OrgId, PortalUserId = r.PortalUserId,
                        GuestDeviceId = r.GuestDeviceId,
                    };
                    var owner = store.Owner(session);
                    if (store.LimitPassed(owner, newSession: true, telehealth: r.Mode == "TwoDevice") is { } limit)
                        return Limit(limit);
                    // A guest's session is counted by guest/session-used, which the app calls next.
                    if (owner is PortalUser user) user.SessionsUsed++;
                    var host = new Participant(session, "Host", r.HostDisplayName ?? "Host", r.DeviceId);
                    session.Participants.Add(host);
                    store.Sessions[session.Id] = session;
                    return Results.Json(new
                    {
                        sessionId = session.Id, participantId = host.Id, accessToken = host.AccessToken,
                        expiresAt = host.ExpiresAt, sessionCode = session.Code,
                    });
                }
            });

            api.MapGet("guest/sessions", (string deviceId) =>
            {
                lock (store.Gate)
                    return Results.Json(new
                    {
                        sessions = store.Sessions.Values.Where(s => s.GuestDeviceId == deviceId)
                            .OrderBy(s => s.CreatedUtc).Select(Summary).ToList(),
                    });
            });

            api.MapPost("sessions/{id:guid}/invite", (Guid id, CreateInvite r) =>
            {
                lock (store.Gate)
                {
                    if (!store.Sessions.TryGetValue(id, out var session)) return Results.NotFound();
                    if (session.EndedUtc is not null) return Results.Conflict(new { error = "Session has ended." });
                    if (r.Role is not ("Host" or "Provider" or "Patient")) return Results.BadRequest(new { error = "Unknown role." });
                    var invite = new Invite
                    {
                        Role = r.Role, DisplayName = r.DisplayName ?? r.Role,
                        ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(r.ExpiresMinutes > 0 ? r.ExpiresMinutes : 60),
                    };
                    session.Invites.Add(invite);
                    return Results.Json(new { inviteId = invite.Id, inviteToken = invite.Token, expiresAt = invite.ExpiresAt });
                }
            });

            api.MapPost("sessions/join", (JoinSession r) =>
            {
                lock (store.Gate)
                {
                    var (session, invite) = store.Sessions.Values
                        .SelectMany(s => s.Invites.Select(i => (s, i)))
                        .FirstOrDefault(x => string.Equals(x.i.Token, r.InviteToken?.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (invite is null) return Results.BadRequest(new { error = "Invalid invite token." });
                    if (invite.ExpiresAt <= DateTimeOffset.UtcNow) return Results.StatusCode(410);
                    if (session.EndedUtc is not null) return Results.Conflict(new { error = "Session has ended." });
                    // The invited device may join again (the app restarts); another device may not.
                    if (invite.UsedBy is { } used && used.DeviceId != r.DeviceId)
                        return Results.Conflict(new { error = "Invite already used." });
                    var p = invite.UsedBy ??= new Participant(session, invite.Role,
                        string.IsNullOrWhiteSpace(r.PreferredDisplayName) ? invite.DisplayName : r.PreferredDisplayName, r.DeviceId);
                    if (!session.Participants.Contains(p)) session.Participants.Add(p);
                    return Results.Json(new
                    {
                        sessionId = session.Id, participantId = p.Id, role = p.Role, displayName = p.DisplayName,
                        accessToken = p.AccessToken, expiresAt = p.ExpiresAt, title = session.Title ?? "",
                    });
                }
            });

            api.MapGet("sessions/{id:guid}/state", (Guid id, HttpContext ctx) =>
            {
                lock (store.Gate)
                    return Caller(store, ctx, id) is { Session: var s }
                        ? Results.Json(new { sessionId = s.Id, isActive = s.EndedUtc is null, endedUtc = s.EndedUtc })
                        : Results.Unauthorized();
            });

            api.MapPost("sessions/{id:guid}/leave", (Guid id, HttpContext ctx) =>
            {
                lock (store.Gate)
                {
                    if (Caller(store, ctx, id) is not { } p) return Results.Unauthorized();
                    p.LastSeenUtc = DateTimeOffset.UtcNow;
                    if (p.Session.ActiveSpeaker == p.Id) p.Session.ActiveSpeaker = null;
                    return Results.Ok();
                }
            });

            api.MapPost("sessions/{id:guid}/end", async (Guid id, HttpContext ctx) =>
            {
                lock (store.Gate)
                {
                    if (Caller(store, ctx, id) is not { } p) return Results.Unauthorized();
                    p.Session.EndedUtc ??= DateTimeOffset.UtcNow;
                }
                await hub.Clients.Group(id.ToString("D")).SendAsync("session:ended", new { sessionId = id });
                return Results.Ok();
            });

            api.MapPost("sessions/{id:guid}/telehealth-checkpoint", (Guid id, Checkpoint r, HttpContext ctx) =>
            {
                lock (store.Gate)
                {
                    if (Caller(store, ctx, id) is not { Session: var s }) return Results.Unauthorized();
                    var delta = Math.Max(0, r.DeltaSeconds);
                    s.TelehealthSeconds += delta;
                    var owner = store.Owner(s);
                    if (owner is not null) owner.TelehealthSecondsUsed += delta;
                    var limit = owner is null ? (int?)null : store.GuestTelehealthMinuteLimit;
                    return Results.Json(new
                    {
                        accepted = true, telehealthSeconds = s.TelehealthSeconds,
                        limitReached = owner is not null && owner.TelehealthSecondsUsed >= limit * 60,
                        telehealthMinutesUsed = (owner?.TelehealthSecondsUsed ?? 0) / 60, telehealthMinuteLimit = limit,
                    });
                }
            });

            api.MapGet("sessions/{id:guid}/participants", (Guid id, HttpContext ctx) =>
            {
                lock (store.Gate)
                    return Caller(store, ctx, id) is { Session: var s }
                        ? Results.Json(s.Participants.Select(p => new
                        {
                            participantId = p.Id, role = p.Role, displayName = p.DisplayName,
                            isConnected = p.Connections > 0, lastSeenUtc = p.LastSeenUtc,
                        }).ToList())
                        : Results.Unauthorized();
            });

            api.MapGet("sessions/{id:guid}/events", (Guid id, long? afterSeq, int? take, HttpContext ctx) =>
            {
                lock (store.Gate)
                    return Caller(store, ctx, id) is { Session: var s }
                        ? Results.Json(s.Events.Skip((int)Math.Clamp(afterSeq ?? 0, 0, s.Events.Count))
                            .Take(Math.Clamp(take ?? 100, 1, 500)).ToList())
                        : Results.Unauthorized();
            });

            api.MapPost("sessions/{id:guid}/events", (Guid id, AddEvent r, HttpContext ctx) =>
            {
                lock (store.Gate)
                {
                    if (Caller(store, ctx, id) is not { Session: var s } p) return Results.Unauthorized();
                    if (s.EndedUtc is not null) return Results.Conflict(new { error = "Session has ended." });
                    var owner = store.Owner(s);
                    if (store.LimitPassed(owner, newSession: false, telehealth: false) is { } limit) return Limit(limit);
                    if (owner is not null) owner.SecondsUsed += Math.Max(0, r.SpeakingSeconds);
                    // Seq is the event's 1-based position, so events after seq N start at index N.
                    long seq = s.Events.Count + 1;
                    s.Events.Add(new
                    {
                        seq, sessionId = s.Id, participantId = p.Id, speakerRole = r.SpeakerRole ?? p.Role,
                        ciphertext = r.Ciphertext, nonce = r.Nonce, aad = r.Aad, keyId = r.KeyId,
                        algorithm = r.Algorithm, eventType = r.EventType, createdUtc = DateTimeOffset.UtcNow,
                    });
                    return Results.Json(new { seq });
                }
            });

            api.MapPost("guest/register", (GuestRegister r) =>
            {
                lock (store.Gate)
                {
                    var guest = store.Guest(r.DeviceId);
                    guest.Platform = r.Platform ?? guest.Platform;
                    return Results.Json(store.Entitlements(guest));
                }
            });

            api.MapPost("guest/session-used", (GuestRegister r) =>
            {
                lock (store.Gate)
                {
                    var guest = store.Guest(r.DeviceId);
                    guest.SessionsUsed++;
                    return Results.Json(store.Entitlements(guest));
                }
            });

            api.MapPost("sessions/{id:guid}/notes", (Guid id, AddNote r) =>
            {
                lock (store.Gate)
                {
                    if (!store.Sessions.TryGetValue(id, out var s) || s.Participants.All(p => p.Id != r.ParticipantId))
                        return Results.NotFound();
                    s.Notes.Add((r.ParticipantId, new { ciphertext = r.Ciphertext, nonce = r.Nonce, aad = r.Aad, keyId = r.KeyId, algorithm = r.Algorithm }));
                    return Results.Json(new { seq = (long)s.Notes.Count });
                }
            });

            api.MapGet("sessions/{id:guid}/notes", (Guid id, Guid participantId) =>
            {
                lock (store.Gate)
                    return store.Sessions.TryGetValue(id, out var s)
                        ? Results.Json(s.Notes.Where(n => n.ParticipantId == participantId).Select(n => n.Note).ToList())
                        : Results.NotFound();
            });

            api.MapPost("devices/register", (JsonElement r, HttpContext ctx) =>
            {
                lock (store.Gate)
                {
                    if (store.Participant(Bearer(ctx)) is null) return Results.Unauthorized();
                    var deviceId = r.TryGetProperty("deviceId", out var d) ? d.GetString() : null;
                    if (string.IsNullOrEmpty(deviceId)) return Results.BadRequest();
                    store.Devices[deviceId] = r.Clone();
                    return Results.Ok();
                }
            });
        }

        private static void MapServices(RouteGroupBuilder api, Store store, string minimumVersion, string downloadUrl, int avatarWorkers)
        {
            api.MapPost("avatar/sessions", (AllocateAvatar r, HttpContext ctx) =>
            {
                lock (store.Gate)
                {
                    if (store.Participant(Bearer(ctx)) is null) return Results.Unauthorized();
                    // Each running avatar session holds a renderer worker until it is ended.
                    if (store.Avatars.Values.Count(a => a.Status != "ended") >= avatarWorkers)
                        return Results.Problem("No avatar worker free.", statusCode: 503);
                    var avatar = new AvatarSession { SessionId = r.SessionId };
                    store.Avatars[avatar.Id] = avatar;
                    Console.WriteLine($"[avatar] {avatar.Id:D} allocated for session {r.SessionId:D}");
                    return Results.Json(new
                    {
                        avatarSessionId = avatar.Id,
                        streamUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}/avatar/stream/{avatar.Id:D}",
                        hostId = ctx.Request.Host.ToString(), workerId = $"worker-{store.Avatars.Count}", status = avatar.Status,
                    });
                }
            });

            api.MapDelete("avatar/sessions/{id:guid}", (Guid id, string? reason, HttpContext ctx) =>
            {
                lock (store.Gate)
                {
                    if (store.Participant(Bearer(ctx)) is null) return Results.Unauthorized();
                    if (!store.Avatars.TryGetValue(id, out var avatar)) return Results.NotFound();
                    (avatar.Status, avatar.Reason) = ("ended", reason);
                    Console.WriteLine($"[avatar] {id:D} ended: {reason}");
                    return Results.Ok();
                }
            });

            api.MapPost("avatar/sessions/{id:guid}/events", (Guid id, JsonElement r, HttpContext ctx) =>
            {
                lock (store.Gate)
                {
                    if (store.Participant(Bearer(ctx)) is null) return Results.Unauthorized();
                    if (!store.Avatars.TryGetValue(id, out var avatar)) return Results.NotFound();
                    avatar.Events.Add(r.Clone());
                    Console.WriteLine($"[avatar] {id:D} {r}");
                    return Results.Ok();
                }
            });

            api.MapGet("azure/speech-token", (HttpContext ctx) =>
            {
                lock (store.Gate)
                    return store.Participant(Bearer(ctx)) is null
                        ? Results.Unauthorized()
                        : Results.Json(new { token = Store.NewToken(), region = "local", expiresInSeconds = 600 });
            });

            api.MapPost("translate", (Translate r, HttpContext ctx) =>
            {
                lock (store.Gate)
                    return store.Participant(Bearer(ctx)) is null
                        ? Results.Unauthorized()
                        : Results.Json(new { translated = $"[{r.To}] {r.Text}" });
            });

            api.MapPost("logs", (LogEntry r) =>
            {
                lock (store.Gate) store.Logs.Add(r);
                Console.WriteLine($"[app log] {r.OccurredUtc:O} {r.Level} {r.Category}: {r.Message}"
                    + (r.Details is null ? "" : $" ({r.Details})") + (r.Exception is null ? "" : $"\n{r.Exception}"));
                return Results.Ok();
            });

            api.MapGet("logs", () =>
            {
                lock (store.Gate) return Results.Json(store.Logs.ToList());
            });

            api.MapGet("version", () => Results.Json(new { minimumVersion, downloadUrl }));
        }

        private static void MapPortal(RouteGroupBuilder api, Store store)
        {
            object Verify(DeviceLink l, PortalUser u) => new
            {
                accessToken = l.AccessToken, expiresAt = l.ExpiresAt, userId = u.Id, orgId = u.OrgId, orgRole = "Owner",
            };

            api.MapPost("auth/email-link", (EmailLink r) =>
            {
                var email = r.Email?.Trim().ToLowerInvariant();
                if (string.IsNullOrEmpty(email) || !email.Contains('@') || string.IsNullOrEmpty(r.DeviceId))
                    return Results.BadRequest(new { error = "Email and device id are required." });
                lock (store.Gate)
                {
                    if (store.Links.FirstOrDefault(l => l.DeviceId == r.DeviceId) is { } link)
                    {
                        var owner = store.Users.First(u => u.Id == link.UserId);
                        // A device signs in to one account only, until it is unlinked or revoked.
                        if (owner.Email != email) return Results.Conflict(new { error = "Device is linked to another account." });
                        return Results.Json(new { autoSignedIn = true, sent = false, expiresAt = link.ExpiresAt, userId = owner.Id, orgId = owner.OrgId, orgRole = "Owner", accessToken = link.AccessToken });
                    }
                    var token = Store.NewToken();
                    store.PendingLinks[token] = new PendingLink(email, r.DeviceId, DateTimeOffset.UtcNow.AddMinutes(30));
                    Console.WriteLine($"[portal] Sign-in link for {email} (device {r.DeviceId}): token {token}");
                    Console.WriteLine($"[portal] Open it in the app: LannoVio://auth/verify?token={token}");
                    return Results.Json(new { autoSignedIn = false, sent = true, accessToken = (string?)null });
                }
            });

            api.MapPost("auth/verify", (VerifyLink r) =>
            {
                lock (store.Gate)
                {
                    if (r.Token is null || !store.PendingLinks.Remove(r.Token, out var pending) || pending.ExpiresAt <= DateTimeOffset.UtcNow)
                        return Results.BadRequest(new { error = "The link is invalid or has expired." });
                    var user = store.Users.FirstOrDefault(u => u.Email == pending.Email);
                    if (user is null)
                    {
                        var id = store.Users.Count + 1;
                        var name = pending.Email.Split('@')[0];
                        store.Users.Add(user = new PortalUser { Id = id, OrgId = 100 + id, Email = pending.Email, DisplayName = name, OrgName = name + "'s practice" });
                    }
                    // The device that asked for the link, and the one that opened it, sign in.
                    DeviceLink? opened = null;
                    foreach (var deviceId in new[] { pending.DeviceId, r.DeviceId }.Where(d => !string.IsNullOrEmpty(d)).Distinct())
                    {
                        store.Links.RemoveAll(l => l.DeviceId == deviceId);
                        store.Links.Add(opened = new DeviceLink { DeviceId = deviceId!, UserId = user.Id });
                    }
                    return Results.Json(Verify(opened!, user));
                }
            });

            api.MapGet("auth/device-status", (string deviceId) =>
            {
                lock (store.Gate)
                {
                    if (store.Links.FirstOrDefault(l => l.DeviceId == deviceId && l.ExpiresAt > DateTimeOffset.UtcNow) is not { } l)
                        return Results.Json(new { linked = false });
                    var u = store.Users.First(u => u.Id == l.UserId);
                    return Results.Json(new { linked = true, accessToken = l.AccessToken, expiresAt = l.ExpiresAt, userId = u.Id, orgId = u.OrgId, orgRole = "Owner" });
                }
            });

            api.MapPost("auth/device-unlink", (DeviceRequest r) =>
            {
                lock (store.Gate) store.Links.RemoveAll(l => l.DeviceId == r.DeviceId);
                return Results.Ok();
            });

            api.MapGet("me", (HttpContext ctx) =>
            {
                lock (store.Gate)
                {
                    if (store.User(Bearer(ctx)) is not { } u) return Results.Unauthorized();
                    return Results.Json(new
                    {
                        userId = u.Id, email = u.Email, displayName = u.DisplayName, roleTitle = u.RoleTitle,
                        preferredLanguage = u.PreferredLanguage, status = "active",
                        organization = new { id = u.OrgId, name = u.OrgName, baaSigned = false, status = "active" },
                        membershipRole = "Owner", membershipStatus = "active",
                        // No billing here: every account is on the free plan, with the free limits.
                        plan = new { planCode = "free", name = "Free", sessionLimit = store.GuestSessionLimit, monthlyMinuteLimit = store.GuestMinuteLimit, telehealthMinuteLimit = store.GuestTelehealthMinuteLimit },
                        sessionsUsed = u.SessionsUsed, minutesUsed = u.SecondsUsed / 60, telehealthMinutesUsed = u.TelehealthSecondsUsed / 60,
                        secondsUsed = u.SecondsUsed, telehealthSecondsUsed = u.TelehealthSecondsUsed, memberSince = u.CreatedUtc,
                    });
                }
            });

            api.MapGet("me/devices", (HttpContext ctx) =>
            {
                lock (store.Gate)
                {
                    if (store.User(Bearer(ctx)) is not { } u) return Results.Unauthorized();
                    string? Registered(string deviceId, string name) =>
                        store.Devices.TryGetValue(deviceId, out var d) && d.TryGetProperty(name, out var v) ? v.GetString() : null;
                    return Results.Json(store.Links.Where(l => l.UserId == u.Id).Select(l => new
                    {
                        id = l.Id, deviceId = l.DeviceId,
                        platform = Registered(l.DeviceId, "platform") ?? store.Guests.GetValueOrDefault(l.DeviceId)?.Platform ?? "",
                        model = Registered(l.DeviceId, "model"), osVersion = Registered(l.DeviceId, "osVersion"),
                        lastActiveUtc = l.LastActiveUtc,
                    }).ToList());
                }
            });

            api.MapPost("me/devices/touch", (DeviceRequest r, HttpContext ctx) =>
            {
                lock (store.Gate)
                {
                    if (store.User(Bearer(ctx)) is not { } u) return Results.Unauthorized();
                    foreach (var l in store.Links.Where(l => l.UserId == u.Id && l.DeviceId == r.DeviceId))
                        l.LastActiveUtc = DateTimeOffset.UtcNow;
                    return Results.Ok();
                }
            });

            api.MapDelete("me/devices/{id:guid}", (Guid id, HttpContext ctx) =>
            {
                lock (store.Gate)
                {
                    if (store.User(Bearer(ctx)) is not { } u) return Results.Unauthorized();
                    return store.Links.RemoveAll(l => l.UserId == u.Id && l.Id == id) > 0 ? Results.Ok() : Results.NotFound();
                }
            });

            api.MapPut("me/profile", (Profile r, HttpContext ctx) =>
            {
                lock (store.Gate)
                {
                    if (store.User(Bearer(ctx)) is not { } u) return Results.Unauthorized();
                    (u.DisplayName, u.RoleTitle, u.PreferredLanguage) = (r.DisplayName ?? u.DisplayName, r.RoleTitle, r.PreferredLanguage);
                    return Results.Ok();
                }
            });

            api.MapPut("me/org", (Org r, HttpContext ctx) =>
            {
                lock (store.Gate)
                {
                    if (store.User(Bearer(ctx)) is not { } u) return Results.Unauthorized();
                    u.OrgName = string.IsNullOrWhiteSpace(r.OrgName) ? u.OrgName : r.OrgName.Trim();
                    return Results.Ok();
                }
            });

            api.MapPost("auth/app-handoff", (Handoff r, HttpContext ctx) =>
            {
                lock (store.Gate)
                {
                    if (store.User(Bearer(ctx)) is not { } u) return Results.Unauthorized();
                    var token = Store.NewToken();
                    store.Handoffs[token] = (u.Id, r.PortalPath ?? "/app/dashboard");
                    return Results.Json(new { token });
                }
            });

            api.MapGet("app/sessions", (HttpContext ctx) =>
            {
                lock (store.Gate)
                {
                    if (store.User(Bearer(ctx)) is not { } u) return Results.Unauthorized();
                    return Results.Json(new
                    {
                        sessions = store.Sessions.Values.Where(s => s.PortalUserId == u.Id)
                            .OrderBy(s => s.CreatedUtc).Select(Summary).ToList(),
                    });
                }
            });
        }

        /// <summary>The plain pages under the web root that the app opens or loads.</summary>
        private static void MapPages(WebApplication app, Store store)
        {
            static IResult Page(string title, string body) => Results.Content(
                $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body><h1>{title}</h1>{body}</body></html>",
                "text/html");
            static string E(string? text) => System.Net.WebUtility.HtmlEncode(text ?? "");

            app.MapGet("/join", (string? token) =>
            {
                Session? session;
                lock (store.Gate) session = store.Sessions.Values.FirstOrDefault(s => s.Invites.Any(i => string.Equals(i.Token, token, StringComparison.OrdinalIgnoreCase)));
                if (session is null) return Page("Invite not found", "<p>This invite link is not valid.</p>");
                // The secret travels in the fragment, which only the browser sees.
                var link = "lannovio://join?token=" + Uri.EscapeDataString(token!);
                return Page("Join session", $"<p>{E(session.Title)}</p><p><a id=\"open\" href=\"{E(link)}\">Open in LannoVio</a></p>"
                    + "<script>var a=document.getElementById('open');a.href+=location.hash;</script>");
            });

            app.MapGet("/agora-embed.html", (string? channel) =>
                Page("Video", $"<p>Video stand-in: no video service here. Channel {E(channel)}.</p>"));

            app.MapGet("/avatar/ue-bridge.js", () =>
                Results.Content("// Avatar bridge stand-in: no avatar renderer here.\n", "text/javascript"));

            app.MapGet("/avatar/stream/{id:guid}", (Guid id) =>
            {
                lock (store.Gate)
                    return store.Avatars.TryGetValue(id, out var a)
                        ? Page("Avatar", $"<p>Avatar stand-in for session {a.SessionId:D}: {E(a.Status)}.</p>")
                        : Results.NotFound();
            });

            app.MapGet("/app/welcome", (string? code) =>
            {
                lock (store.Gate)
                {
                    if (code is null || !store.Handoffs.Remove(code, out var handoff))
                        return Page("Link expired", "<p>Sign in again from the app.</p>");
                    var user = store.Users.First(u => u.Id == handoff.UserId);
                    return Page("Welcome", $"<p>Signed in as {E(user.Email)}.</p><p>Next: {E(handoff.PortalPath)}</p>");
                }
            });
        }
    }

    public sealed record CreateSession(string? HostDisplayName, int? OrgId, int? PortalUserId, string? Title, string? Mode, string? GuestDeviceId, string? DeviceId);
    public sealed record CreateInvite(string? Role, string? DisplayName, int ExpiresMinutes);
    public sealed record JoinSession(string? InviteToken, string? PreferredDisplayName, string? DeviceId);
    public sealed record Checkpoint(int DeltaSeconds);
    public sealed record AddEvent(string? Ciphertext, string? Nonce, string? Aad, string? KeyId, string? Algorithm, string? EventType, string? SpeakerRole, int SpeakingSeconds);
    public sealed record AddNote(Guid ParticipantId, string? Ciphertext, string? Nonce, string? Aad, string? KeyId, string? Algorithm);
    public sealed record GuestRegister(string DeviceId, string? Platform);
    public sealed record AllocateAvatar(Guid SessionId, string? DeviceId, string? AppVersion, string? Platform);
    public sealed record Translate(string? Text, string? From, string? To);
    public sealed record EmailLink(string? Email, string? DeviceId);
    public sealed record VerifyLink(string? Token, string? DeviceId);
    public sealed record DeviceRequest(string? DeviceId, string? Source);
    public sealed record Profile(string? DisplayName, string? RoleTitle, string? PreferredLanguage);
    public sealed record Org(string? OrgName);
    public sealed record Handoff(string? PortalPath);
}
