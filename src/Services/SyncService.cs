/*
 * Keeps the local Entity Framework database and a remote sync API in step in both directions,
 * through one lazily created shared instance. SyncAsync is the entry point: it checks the status
 * endpoint, pulls server changes since the stored mark and applies them in a single transaction,
 * then pushes local rows modified after the same mark. Only when both phases succeed does it save
 * the run's start time as the new mark. Pulled rows are matched to local rows by SyncId, with
 * name, code or key fallbacks for some types, and overwrite them only when strictly newer. Pushed
 * rows replace local integer keys with the SyncIds of the rows they reference, and callers read
 * progress from the public status properties.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using CyroTec.Data;
using CyroTec.Models;
using Microsoft.EntityFrameworkCore;

namespace CyroTec.Services;

/// <summary>
/// Status properties have private setters, so callers can only observe them; every change of state
/// goes through SyncAsync or CheckConnectivityAsync.
/// </summary>
public class SyncService
{
    /// <summary>
    /// Shared across callers, so IsSyncing, the status properties and the cached HttpClient belong
    /// to the process rather than to each caller.
    /// </summary>
    private static SyncService? _instance;
    /// <summary>
    /// The private constructor leaves this property as the only way to get an instance; it is
    /// created on first access.
    /// </summary>
    public static SyncService Instance => _instance ??= new SyncService();

    /// <summary>
    /// Null until the first request; GetHttpClient builds it and replaces it when the configured
    /// URL or key changes.
    /// </summary>
    private HttpClient? _http;
    /// <summary>
    /// Set true once SyncAsync passes its guards and reset in its finally block, so a second call
    /// made while one is awaiting is turned away with a message.
    /// </summary>
    public bool IsSyncing { get; private set; }
    /// <summary>
    /// The UTC mark used as "since" by both pull and push. It is loaded from settings at
    /// construction and moved forward only after a fully successful sync; null means no sync has
    /// ever completed.
    /// </summary>
    public DateTime? LastSyncTime { get; private set; }
    /// <summary>
    /// Written only by CheckConnectivityAsync; SyncAsync doesn't change it otherwise, so it
    /// reflects the last status check rather than the last pull or push.
    /// </summary>
    public bool IsOnline { get; private set; }
    /// <summary>
    /// Each stage of SyncAsync overwrites this; when pull or push fails, their own message stays
    /// because SyncAsync returns without writing a new one.
    /// </summary>
    public string StatusMessage { get; private set; } = "Not synced";
    /// <summary>
    /// Counts pulled rows that were inserted or updated locally; rows skipped for a missing
    /// reference or an older timestamp are left out. Reset to zero at the start of each run.
    /// </summary>
    public int LastPullCount { get; private set; }
    /// <summary>
    /// Taken from the server's Created plus Updated figures, not from how many rows were sent; zero
    /// when nothing was due to be pushed.
    /// </summary>
    public int LastPushCount { get; private set; }
    /// <summary>
    /// Conflicts reported by the server for the last push; replaced with an empty list at the start
    /// of each run, so it never mixes results from two syncs.
    /// </summary>
    public List<SyncConflict> LastConflicts { get; private set; } = [];

    /// <summary>
    /// Reads the persisted mark that SyncAsync writes in round-trip format after a successful run.
    /// </summary>
    private SyncService()
    {
        // RoundtripKind keeps the UTC kind of a value written with the "o" format. An empty or
        // unparsable setting leaves LastSyncTime null, so the next pull uses the fixed fallback
        // timestamp and the next push sends every row.
        if (DateTime.TryParse(
                AppSettingsService.Instance.Get("Sync", "LastSyncUtc", ""),
                null,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var lastSync))
            LastSyncTime = lastSync;
    }

    /// <summary>
    /// Read from settings on every call, so a URL changed in Settings is used by the next request
    /// without a restart.
    /// </summary>
    public string GetApiUrl() =>
        AppSettingsService.Instance.Get("Sync", "ApiUrl", "https://api.sync-server.example");

    /// <summary>
    /// Defaults to empty, so IsConfigured stays false until a key is stored, even though the URL
    /// has a default.
    /// </summary>
    public string GetApiKey() =>
        AppSettingsService.Instance.Get("Sync", "ApiKey", "");

    /// <summary>
    /// Both values are read afresh on each access; whitespace-only values count as missing.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(GetApiUrl()) && !string.IsNullOrWhiteSpace(GetApiKey());

    /// <summary>
    /// Returns a client whose base address and X-Api-Key header match the current settings, reusing
    /// the cached one when both match.
    /// </summary>
    private HttpClient GetHttpClient()
    {
        // Settings are read on each call, which is what lets the comparison below notice a change
        // made since the client was built.
        var url = GetApiUrl();
        var key = GetApiKey();

        // The client is reused while the base URL and the key are unchanged, comparing URLs
        // without trailing slashes, so "x/" and "x" count as the same.
        if (_http is not null && _http.BaseAddress?.ToString().TrimEnd('/') == url.TrimEnd('/')
            && _http.DefaultRequestHeaders.TryGetValues("X-Api-Key", out var sentKey) && sentKey.Contains(key))
            return _http;

        // The old client is disposed only after a URL or key change, since it is rebuilt with the
        // new base address and key.
        _http?.Dispose();
        // The base address gets exactly one trailing slash, because Uri resolution of a relative
        // path replaces the last segment of a base without one: with a base path ending in a
        // segment named v, "api/v1/sync/status" is appended after v only when the slash is
        // present. An invalid URL makes the Uri constructor throw, which the callers' catch blocks
        // turn into a failed check or a failure message.
        _http = new HttpClient
        {
            BaseAddress = new Uri(url.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(30),
        };
        // Clears any existing key header before adding the current one, so the header carries a
        // single value that the reuse check above can compare.
        _http.DefaultRequestHeaders.Remove("X-Api-Key");
        _http.DefaultRequestHeaders.Add("X-Api-Key", key);
        return _http;
    }

    /// <summary>
    /// Reports the server reachable only when the status call returns a body whose Success flag is
    /// true; the rest of the status payload is not read.
    /// </summary>
    public async Task<bool> CheckConnectivityAsync()
    {
        try
        {
            // GetFromJsonAsync throws on a non-success HTTP status, so errors, timeouts and
            // unreadable JSON all end in the catch below.
            var response = await GetHttpClient().GetFromJsonAsync<ApiResponse<SyncStatusResponse>>("api/v1/sync/status");
            // A null body counts as offline, the same as Success being false.
            IsOnline = response?.Success ?? false;
            return IsOnline;
        }
        catch
        {
            // Any exception, including an invalid base URL from GetHttpClient, marks the server
            // offline instead of propagating to SyncAsync.
            IsOnline = false;
            return false;
        }
    }

    /// <summary>
    /// Returns true only if connectivity, pull and push all succeed; StatusMessage then holds the
    /// counts and any conflict total, otherwise the reason for stopping.
    /// </summary>
    public async Task<bool> SyncAsync()
    {
        // Returns before any state is reset, so the running sync's counts and conflicts are left
        // untouched.
        if (IsSyncing)
        {
            StatusMessage = "Sync already in progress";
            return false;
        }

        // Checked before IsSyncing is set, so the finally block, which would clear it, is never
        // reached on this path.
        if (!IsConfigured)
        {
            StatusMessage = "Sync not configured — set API URL and key in Settings";
            return false;
        }

        // From here on every exit passes through the finally block, which is what guarantees
        // IsSyncing is cleared again.
        IsSyncing = true;
        StatusMessage = "Checking connectivity...";
        // The counts and conflicts are cleared up front so that an early failure shows zeros
        // rather than figures from a previous run.
        LastPullCount = 0;
        LastPushCount = 0;
        LastConflicts = [];

        try
        {
            // CheckConnectivityAsync catches its own errors, so an unreachable server returns here
            // with a message instead of reaching the catch block.
            if (!await CheckConnectivityAsync())
            {
                StatusMessage = "Cannot reach API server";
                return false;
            }

            // The mark is taken before the pull is asked for, so a change that reaches the server
            // while this sync runs is still later than it and is pulled next time.
            var started = DateTime.UtcNow;

            // Pull runs before push, and a failed pull stops the run before anything local is
            // sent; pull has already set its own failure message.
            StatusMessage = "Pulling changes from API...";
            if (!await PullChangesAsync()) return false;

            // If push fails after a successful pull, the pulled rows stay committed but the mark
            // does not move. On the next run those rows come back from the server and are skipped,
            // because their timestamps are no longer strictly newer than the local copies.
            StatusMessage = "Pushing local changes to API...";
            if (!await PushChangesAsync()) return false;

            // The mark becomes the time taken before the pull, not the time now, for the reason
            // given where it is taken.
            LastSyncTime = started;
            // Written in the "o" round-trip format that the constructor parses. If this write
            // throws, LastSyncTime has already changed in memory while the stored mark keeps its
            // old value.
            AppSettingsService.Instance.Set("Sync", "LastSyncUtc", LastSyncTime.Value.ToString("o"));

            // Example: pulling 3 rows and pushing 2 with one conflict reported gives "Sync
            // complete — pulled 3, pushed 2, 1 conflicts".
            StatusMessage = $"Sync complete — pulled {LastPullCount}, pushed {LastPushCount}";
            if (LastConflicts.Count > 0)
                StatusMessage += $", {LastConflicts.Count} conflicts";
            return true;
        }
        catch (Exception ex)
        {
            // Pull and push catch their own errors, so this handles what escapes the other steps,
            // such as a failure while saving the mark.
            StatusMessage = $"Sync failed: {ex.Message}";
            return false;
        }
        finally
        {
            // Runs on every path after the flag was set, including early returns from failed
            // steps.
            IsSyncing = false;
        }
    }

    /// <summary>
    /// Fetches server changes since the mark, applies them in dependency order inside one
    /// transaction, and sets LastPullCount only after the commit.
    /// </summary>
    private async Task<bool> PullChangesAsync()
    {
        try
        {
            var http = GetHttpClient();
            // The "o" format ends with "Z" for a UTC value, or a "+hh:mm" offset for a local one;
            // with no mark, the fixed fallback asks for every change the server holds.
            var since = LastSyncTime?.ToString("o") ?? "2000-01-01T00:00:00Z";
            // Escaping keeps the colons and any '+' sign of the timestamp from being misread in
            // the query string. A non-success status throws here and is reported by the catch
            // below.
            var response = await http.GetFromJsonAsync<ApiResponse<SyncPullResponse>>(
                $"api/v1/sync/changes?since={Uri.EscapeDataString(since)}");

            // A body that is missing, marked unsuccessful or without data fails the pull with the
            // server's message, or "Unknown error" when there is none.
            if (response?.Success != true || response.Data is null)
            {
                StatusMessage = $"Pull failed: {response?.Message ?? "Unknown error"}";
                return false;
            }

            var pulled = response.Data;
            var applied = 0;
            // GetContext may return null, which is handled on the next line; a using declaration
            // accepts null, and the context is disposed when the method returns.
            using var ctx = DatabaseService.Instance.GetContext();
            if (ctx is null) { StatusMessage = "Pull failed: database unavailable"; return false; }

            // Types are applied in this fixed order, with referenced types listed ahead of the
            // types that look them up by SyncId. Each step is saved before the next one looks its
            // references up, inside one transaction: if any step throws, the transaction is rolled
            // back with the context and no pulled row is written; the counts and LastSyncTime stay
            // as they were.
            using var transaction = ctx.Database.BeginTransaction();
            // FirstOrDefaultAsync queries the database and does not see entities that are only
            // added to the tracker. The SaveChanges after each step is what makes a step's new
            // rows findable by the following steps; the writes stay uncommitted until Commit.
            async Task Apply(Task<int> step) { applied += await step; ctx.SaveChanges(); }
            // Bands, venues, sub-agents and nominal accounts come first because events, bookings,
            // documents and cost entries look them up by SyncId.
            await Apply(ApplyPulledBands(ctx, pulled.Bands));
            await Apply(ApplyPulledVenues(ctx, pulled.Venues));
            await Apply(ApplyPulledSubAgents(ctx, pulled.SubAgents));
            await Apply(ApplyPulledNominalAccounts(ctx, pulled.NominalAccounts));
            await Apply(ApplyPulledMailingTemplates(ctx, pulled.MailingTemplates));
            await Apply(ApplyPulledAppSettings(ctx, pulled.AppSettings));
            // Events must be saved before bookings, which resolve their optional EventSyncId
            // against them.
            await Apply(ApplyPulledEvents(ctx, pulled.Events));
            // Bookings precede the sessions, sub-agent links, reviews and message logs that
            // resolve BookingSyncId.
            await Apply(ApplyPulledBookings(ctx, pulled.Bookings));
            await Apply(ApplyPulledBookingSessions(ctx, pulled.BookingSessions));
            await Apply(ApplyPulledBookingSubAgents(ctx, pulled.BookingSubAgents));
            await Apply(ApplyPulledBookingReviews(ctx, pulled.BookingReviews));
            await Apply(ApplyPulledMessageLogs(ctx, pulled.MessageLogs));
            await Apply(ApplyPulledDocuments(ctx, pulled.Documents));
            await Apply(ApplyPulledCostEntries(ctx, pulled.CostEntries));
            // Commits only after all fourteen steps have run and been saved; an exception before
            // this point leaves the transaction uncommitted when it is disposed.
            transaction.Commit();
            // Set after the commit, so a failed pull leaves the zero assigned by SyncAsync.
            LastPullCount = applied;
            return true;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Pull failed: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Collects every local row modified after the mark, maps each one to a DTO that refers to
    /// other rows by SyncId, and posts them in one request.
    /// </summary>
    private async Task<bool> PushChangesAsync()
    {
        try
        {
            using var ctx = DatabaseService.Instance.GetContext();
            // A missing database fails the push with its own message, and SyncAsync then leaves
            // the mark where it was.
            if (ctx is null) { StatusMessage = "Push failed: database unavailable"; return false; }

            // With no mark, DateTime.MinValue makes every row qualify. The comparisons below are
            // strictly greater, so a row stamped exactly at the mark is not sent.
            var since = LastSyncTime ?? DateTime.MinValue;
            var http = GetHttpClient();

            // Message logs are read first because their mapper needs booking SyncIds; logs are not
            // loaded with an Include of their booking, so the SyncIds come from a lookup built
            // below.
            var messageLogs = ctx.MessageLogs.AsNoTracking().Where(m => m.LastModifiedUtc > since).ToList();
            // Only bookings actually referenced by the selected logs are looked up; Distinct keeps
            // each id once in the query.
            var bookingIds = messageLogs.Where(m => m.BookingId.HasValue).Select(m => m.BookingId!.Value).Distinct().ToList();
            // When no log has a booking, an empty dictionary avoids a query with an empty id list;
            // Contains on the id list becomes a SQL IN filter.
            var bookingSyncLookup = bookingIds.Count > 0
                ? ctx.Bookings.AsNoTracking().Where(b => bookingIds.Contains(b.Id)).ToDictionary(b => b.Id, b => b.SyncId)
                : new Dictionary<int, Guid>();

            // Each query is materialised with ToList before the mapper runs, so mapping happens in
            // memory. The Includes load the navigation properties that the mappers dereference for
            // SyncIds, such as a booking's band and venue.
            var request = new SyncPushRequest
            {
                Bands = ctx.Bands.AsNoTracking().Where(b => b.LastModifiedUtc > since).ToList().Select(MapBandToDto).ToList(),
                Venues = ctx.Venues.AsNoTracking().Where(v => v.LastModifiedUtc > since).ToList().Select(MapVenueToDto).ToList(),
                SubAgents = ctx.SubAgents.AsNoTracking().Where(s => s.LastModifiedUtc > since).ToList().Select(MapSubAgentToDto).ToList(),
                NominalAccounts = ctx.NominalAccounts.AsNoTracking().Where(n => n.LastModifiedUtc > since).ToList().Select(MapNominalAccountToDto).ToList(),
                MailingTemplates = ctx.MailingTemplates.AsNoTracking().Where(t => t.LastModifiedUtc > since).ToList().Select(MapMailingTemplateToDto).ToList(),
                AppSettings = ctx.AppSettings.AsNoTracking().Where(s => s.LastModifiedUtc > since && s.Category != "Sync").ToList().Select(MapAppSettingToDto).ToList(),
                Events = ctx.Events.AsNoTracking().Include(e => e.Venue).Where(e => e.LastModifiedUtc > since).ToList().Select(MapEventToDto).ToList(),
                Bookings = ctx.Bookings.AsNoTracking().Include(b => b.Band).Include(b => b.Venue).Include(b => b.Event).Where(b => b.LastModifiedUtc > since).ToList().Select(MapBookingToDto).ToList(),
                BookingSessions = ctx.BookingSessions.AsNoTracking().Include(s => s.Booking).Where(s => s.LastModifiedUtc > since).ToList().Select(MapBookingSessionToDto).ToList(),
                BookingSubAgents = ctx.BookingSubAgents.AsNoTracking().Include(bs => bs.Booking).Include(bs => bs.SubAgent).Where(bs => bs.LastModifiedUtc > since).ToList().Select(MapBookingSubAgentToDto).ToList(),
                BookingReviews = ctx.BookingReviews.AsNoTracking().Include(r => r.Booking).Where(r => r.LastModifiedUtc > since).ToList().Select(MapBookingReviewToDto).ToList(),
                MessageLogs = messageLogs.Select(m => MapMessageLogToDto(m, bookingSyncLookup)).ToList(),
                Documents = ctx.Documents.AsNoTracking().Include(d => d.Band).Include(d => d.Venue).Where(d => d.LastModifiedUtc > since).ToList().Select(MapDocumentToDto).ToList(),
                CostEntries = ctx.CostEntries.AsNoTracking().Include(c => c.NominalAccount).Where(c => c.LastModifiedUtc > since).ToList().Select(MapCostEntryToDto).ToList(),
            };

            // The sum across all fourteen lists decides whether any request is made at all.
            var totalPushing = request.Bands.Count + request.Venues.Count + request.SubAgents.Count +
                request.NominalAccounts.Count + request.MailingTemplates.Count + request.AppSettings.Count +
                request.Events.Count + request.Bookings.Count + request.BookingSessions.Count +
                request.BookingSubAgents.Count + request.BookingReviews.Count + request.MessageLogs.Count +
                request.Documents.Count + request.CostEntries.Count;

            // With nothing to send the push succeeds without contacting the server, so
            // LastConflicts keeps the empty list set by SyncAsync.
            if (totalPushing == 0)
            {
                LastPushCount = 0;
                return true;
            }

            // The whole batch is sent in one POST; a timeout surfaces as an exception and is
            // reported by the catch below.
            var httpResponse = await http.PostAsJsonAsync("api/v1/sync/push", request);
            // A non-success status throws here, so the failure is reported and the mark is not
            // advanced.
            httpResponse.EnsureSuccessStatusCode();
            var result = await httpResponse.Content.ReadFromJsonAsync<ApiResponse<SyncPushResponse>>();

            if (result?.Success == true && result.Data is not null)
            {
                // Example: if the server reports 4 created and 1 updated from 7 rows sent, the
                // count shown is 5; rows it neither created nor updated are not counted.
                LastPushCount = result.Data.Created + result.Data.Updated;
                // Conflicts do not fail the push, so the mark still advances; a conflicting row is
                // sent again only once it is modified after the new mark.
                LastConflicts = result.Data.Conflicts;
            }
            else
            {
                // A body that reports failure, or no body, fails the push like a failed pull, so
                // the mark stays and the rows are sent again next time.
                StatusMessage = $"Push failed: {result?.Message ?? "Unknown error"}";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Push failed: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Inserts a band for an unknown DTO or overwrites a local one when the DTO's LastModifiedUtc
    /// is strictly later; equal or older timestamps leave the local row unchanged.
    /// </summary>
    private static async Task<int> ApplyPulledBands(EventsDbContext ctx, List<BandSyncDto> dtos)
    {
        var count = 0;
        foreach (var dto in dtos)
        {
            // With no SyncId match the band is matched by Name, which links the same artiste
            // created independently on two installs. If that name match is not older, its SyncId
            // stays local, and pulled bookings or documents that carry the remote SyncId do not
            // resolve to it.
            var local = await ctx.Bands.FirstOrDefaultAsync(b => b.SyncId == dto.SyncId)
                ?? await ctx.Bands.FirstOrDefaultAsync(b => b.Name == dto.Name);

            if (local is null)
            {
                // The integer DTO values are cast straight to the enums; a cast accepts any
                // integer, including one that names no enum member.
                ctx.Bands.Add(new Band
                {
                    SyncId = dto.SyncId, LastModifiedUtc = dto.LastModifiedUtc,
                    Name = dto.Name, Moniker = dto.Moniker,
                    ArtisteType = (ArtisteType)dto.ArtisteType,
                    ContactPerson = dto.ContactPerson, Email = dto.Email,
                    Phone = dto.Phone, PhoneAlt = dto.PhoneAlt, PhoneEmergency = dto.PhoneEmergency,
                    Address = dto.Address, Town = dto.Town, Postcode = dto.Postcode,
                    Latitude = dto.Latitude, Longitude = dto.Longitude,
                    Genre = dto.Genre, Members = dto.Members,
                    Rating = (ArtisteRating)dto.Rating, Region = dto.Region,
                    StandardFee = dto.StandardFee, MinWeekendFee = dto.MinWeekendFee,
                    MinMidWeekFee = dto.MinMidWeekFee, PaymentDetails = dto.PaymentDetails,
                    Equipment = dto.Equipment, Notes = dto.Notes,
                    IsActive = dto.IsActive, OnMailingList = dto.OnMailingList,
                    IsVatRegistered = dto.IsVatRegistered, TobSent = dto.TobSent,
                    TobSentDate = dto.TobSentDate,
                    PreferredContact = (ContactPreference)dto.PreferredContact,
                    GoogleCalendarId = dto.GoogleCalendarId,
                    CreatedDate = dto.CreatedDate, RowVersion = dto.RowVersion,
                });
                // The count covers inserts and updates alike, and becomes part of LastPullCount
                // through the Apply helper.
                count++;
            }
            else if (dto.LastModifiedUtc > local.LastModifiedUtc)
            {
                // Adopting the remote SyncId lets later steps find this band through the
                // references the server sends.
                local.SyncId = dto.SyncId; local.LastModifiedUtc = dto.LastModifiedUtc;
                local.Name = dto.Name; local.Moniker = dto.Moniker;
                local.ArtisteType = (ArtisteType)dto.ArtisteType;
                local.ContactPerson = dto.ContactPerson; local.Email = dto.Email;
                local.Phone = dto.Phone; local.PhoneAlt = dto.PhoneAlt;
                local.PhoneEmergency = dto.PhoneEmergency;
                local.Address = dto.Address; local.Town = dto.Town; local.Postcode = dto.Postcode;
                local.Latitude = dto.Latitude; local.Longitude = dto.Longitude;
                local.Genre = dto.Genre; local.Members = dto.Members;
                local.Rating = (ArtisteRating)dto.Rating; local.Region = dto.Region;
                local.StandardFee = dto.StandardFee; local.MinWeekendFee = dto.MinWeekendFee;
                local.MinMidWeekFee = dto.MinMidWeekFee; local.PaymentDetails = dto.PaymentDetails;
                local.Equipment = dto.Equipment; local.Notes = dto.Notes;
                local.IsActive = dto.IsActive; local.OnMailingList = dto.OnMailingList;
                local.IsVatRegistered = dto.IsVatRegistered;
                local.TobSent = dto.TobSent; local.TobSentDate = dto.TobSentDate;
                local.PreferredContact = (ContactPreference)dto.PreferredContact;
                // CreatedDate is set only on insert, so an update keeps the local creation date.
                local.GoogleCalendarId = dto.GoogleCalendarId;
                local.RowVersion = dto.RowVersion;
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Same matching and newest-wins rule as bands: SyncId first, then Name, with the remote SyncId
    /// adopted on update.
    /// </summary>
    private static async Task<int> ApplyPulledVenues(EventsDbContext ctx, List<VenueSyncDto> dtos)
    {
        var count = 0;
        foreach (var dto in dtos)
        {
            // A venue that stays unmatched here makes the events and bookings that reference it
            // skip their rows further on.
            var local = await ctx.Venues.FirstOrDefaultAsync(v => v.SyncId == dto.SyncId)
                ?? await ctx.Venues.FirstOrDefaultAsync(v => v.Name == dto.Name);

            if (local is null)
            {
                ctx.Venues.Add(new Venue
                {
                    SyncId = dto.SyncId, LastModifiedUtc = dto.LastModifiedUtc,
                    Name = dto.Name, Address = dto.Address, City = dto.City,
                    PostCode = dto.PostCode, Latitude = dto.Latitude, Longitude = dto.Longitude,
                    Region = dto.Region, VenuePhone = dto.VenuePhone,
                    ContactSalute = dto.ContactSalute, ContactPerson = dto.ContactPerson,
                    ContactAddress = dto.ContactAddress, Email = dto.Email,
                    Phone = dto.Phone, PhoneAlt = dto.PhoneAlt,
                    PlayingFrom = dto.PlayingFrom, PlayingTo = dto.PlayingTo,
                    ArrivalAfter = dto.ArrivalAfter, SetUpBy = dto.SetUpBy,
                    BreaksAllowed = dto.BreaksAllowed, BreakTimes = dto.BreakTimes,
                    Frequency = dto.Frequency, Style = dto.Style, Type = dto.Type,
                    Payment = dto.Payment, Budget = dto.Budget,
                    ContractInfo = dto.ContractInfo, Capacity = dto.Capacity,
                    HasPASystem = dto.HasPASystem, HasStage = dto.HasStage,
                    HasParking = dto.HasParking, Facilities = dto.Facilities,
                    VenueType = dto.VenueType, Notes = dto.Notes,
                    IsActive = dto.IsActive, OnCCList = dto.OnCCList,
                    PreferredContact = (ContactPreference)dto.PreferredContact,
                    CreatedDate = dto.CreatedDate, RowVersion = dto.RowVersion,
                });
                count++;
            }
            else if (dto.LastModifiedUtc > local.LastModifiedUtc)
            {
                // The SyncId is overwritten in case the row was found by its name rather than its
                // SyncId.
                local.SyncId = dto.SyncId; local.LastModifiedUtc = dto.LastModifiedUtc;
                local.Name = dto.Name; local.Address = dto.Address; local.City = dto.City;
                local.PostCode = dto.PostCode; local.Latitude = dto.Latitude;
                local.Longitude = dto.Longitude; local.Region = dto.Region;
                local.VenuePhone = dto.VenuePhone;
                local.ContactSalute = dto.ContactSalute; local.ContactPerson = dto.ContactPerson;
                local.ContactAddress = dto.ContactAddress; local.Email = dto.Email;
                local.Phone = dto.Phone; local.PhoneAlt = dto.PhoneAlt;
                local.PlayingFrom = dto.PlayingFrom; local.PlayingTo = dto.PlayingTo;
                local.ArrivalAfter = dto.ArrivalAfter; local.SetUpBy = dto.SetUpBy;
                local.BreaksAllowed = dto.BreaksAllowed; local.BreakTimes = dto.BreakTimes;
                local.Frequency = dto.Frequency; local.Style = dto.Style; local.Type = dto.Type;
                local.Payment = dto.Payment; local.Budget = dto.Budget;
                local.ContractInfo = dto.ContractInfo; local.Capacity = dto.Capacity;
                local.HasPASystem = dto.HasPASystem; local.HasStage = dto.HasStage;
                local.HasParking = dto.HasParking; local.Facilities = dto.Facilities;
                local.VenueType = dto.VenueType; local.Notes = dto.Notes;
                local.IsActive = dto.IsActive; local.OnCCList = dto.OnCCList;
                local.PreferredContact = (ContactPreference)dto.PreferredContact;
                // CreatedDate is left unchanged on update, as it is for bands.
                local.RowVersion = dto.RowVersion;
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Same pattern as bands and venues, matched by SyncId and then Name; sub-agents carry no
    /// RowVersion in either direction.
    /// </summary>
    private static async Task<int> ApplyPulledSubAgents(EventsDbContext ctx, List<SubAgentSyncDto> dtos)
    {
        var count = 0;
        foreach (var dto in dtos)
        {
            // Booking sub-agent links resolve their sub-agent by SyncId, so this step must finish
            // and be saved before that one runs.
            var local = await ctx.SubAgents.FirstOrDefaultAsync(s => s.SyncId == dto.SyncId)
                ?? await ctx.SubAgents.FirstOrDefaultAsync(s => s.Name == dto.Name);

            if (local is null)
            {
                ctx.SubAgents.Add(new SubAgent
                {
                    SyncId = dto.SyncId, LastModifiedUtc = dto.LastModifiedUtc,
                    Name = dto.Name, ContactPerson = dto.ContactPerson,
                    Moniker = dto.Moniker, StandardFeePercent = dto.StandardFeePercent,
                    Email = dto.Email, Phone = dto.Phone, Address = dto.Address,
                    Notes = dto.Notes, IsActive = dto.IsActive,
                    PreferredContact = (ContactPreference)dto.PreferredContact,
                    CreatedDate = dto.CreatedDate,
                });
                count++;
            }
            else if (dto.LastModifiedUtc > local.LastModifiedUtc)
            {
                // The SyncId is taken from the DTO so that a row matched by name gets the server's
                // identity.
                local.SyncId = dto.SyncId; local.LastModifiedUtc = dto.LastModifiedUtc;
                local.Name = dto.Name; local.ContactPerson = dto.ContactPerson;
                local.Moniker = dto.Moniker; local.StandardFeePercent = dto.StandardFeePercent;
                local.Email = dto.Email; local.Phone = dto.Phone; local.Address = dto.Address;
                local.Notes = dto.Notes; local.IsActive = dto.IsActive;
                local.PreferredContact = (ContactPreference)dto.PreferredContact;
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Inserts unknown accounts and overwrites older ones, as the other lookup types do.
    /// </summary>
    private static async Task<int> ApplyPulledNominalAccounts(EventsDbContext ctx, List<NominalAccountSyncDto> dtos)
    {
        var count = 0;
        foreach (var dto in dtos)
        {
            // Codes are unique, so an account with no SyncId match is matched by its Code, as every
            // install seeds the same codes under SyncIds of its own.
            var local = await ctx.NominalAccounts.FirstOrDefaultAsync(n => n.SyncId == dto.SyncId)
                ?? await ctx.NominalAccounts.FirstOrDefaultAsync(n => n.Code == dto.Code);
            if (local is null)
            {
                // IsSystem travels with the row, so an account flagged as a system account
                // elsewhere is flagged here too.
                ctx.NominalAccounts.Add(new NominalAccount
                {
                    SyncId = dto.SyncId, LastModifiedUtc = dto.LastModifiedUtc,
                    Code = dto.Code, Name = dto.Name,
                    Category = (AccountCategory)dto.Category,
                    IsSystem = dto.IsSystem, IsActive = dto.IsActive,
                });
                count++;
            }
            else if (dto.LastModifiedUtc > local.LastModifiedUtc)
            {
                // A Code match adopts the remote SyncId, as a name match does for artistes.
                local.SyncId = dto.SyncId;
                local.LastModifiedUtc = dto.LastModifiedUtc;
                local.Code = dto.Code; local.Name = dto.Name;
                // Code is rewritten with the value it may have been matched on, which leaves it
                // unchanged in that case.
                local.Category = (AccountCategory)dto.Category;
                local.IsSystem = dto.IsSystem; local.IsActive = dto.IsActive;
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Matched by SyncId only, with no fallback, so a template created separately on two installs
    /// appears twice.
    /// </summary>
    private static async Task<int> ApplyPulledMailingTemplates(EventsDbContext ctx, List<MailingTemplateSyncDto> dtos)
    {
        var count = 0;
        foreach (var dto in dtos)
        {
            var local = await ctx.MailingTemplates.FirstOrDefaultAsync(t => t.SyncId == dto.SyncId);
            if (local is null)
            {
                ctx.MailingTemplates.Add(new MailingTemplate
                {
                    SyncId = dto.SyncId, LastModifiedUtc = dto.LastModifiedUtc,
                    Name = dto.Name, Subject = dto.Subject, Body = dto.Body,
                    CreatedDate = dto.CreatedDate,
                });
                count++;
            }
            else if (dto.LastModifiedUtc > local.LastModifiedUtc)
            {
                // The SyncId is not reassigned because it is the key that found the row.
                local.LastModifiedUtc = dto.LastModifiedUtc;
                local.Name = dto.Name; local.Subject = dto.Subject; local.Body = dto.Body;
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Settings are matched by Category and Key, not by SyncId, so the same setting created on
    /// several installs merges into one row.
    /// </summary>
    private static async Task<int> ApplyPulledAppSettings(EventsDbContext ctx, List<AppSettingSyncDto> dtos)
    {
        var count = 0;
        foreach (var dto in dtos)
        {
            // A newer remote value updates the existing row; Category and Key stay as they are
            // because they formed the match.
            var local = await ctx.AppSettings.FirstOrDefaultAsync(s => s.Category == dto.Category && s.Key == dto.Key);
            if (local is null)
            {
                ctx.AppSettings.Add(new AppSetting
                {
                    SyncId = dto.SyncId, LastModifiedUtc = dto.LastModifiedUtc,
                    Category = dto.Category, Key = dto.Key,
                    Value = dto.Value, IsEncrypted = dto.IsEncrypted,
                });
                count++;
            }
            else if (dto.LastModifiedUtc > local.LastModifiedUtc)
            {
                local.LastModifiedUtc = dto.LastModifiedUtc;
                // The remote SyncId is adopted for the same reason as the name fallbacks above.
                local.SyncId = dto.SyncId;
                local.Value = dto.Value; local.IsEncrypted = dto.IsEncrypted;
                count++;
            }
        }
        // Runs after every pull whether or not any row changed, so later reads through
        // AppSettingsService go back to the database.
        AppSettingsService.Instance.ClearCache();
        return count;
    }

    /// <summary>
    /// Events require their venue; one whose VenueSyncId has no local match is skipped and not
    /// counted.
    /// </summary>
    private static async Task<int> ApplyPulledEvents(EventsDbContext ctx, List<EventSyncDto> dtos)
    {
        var count = 0;
        foreach (var dto in dtos)
        {
            // Venues were saved by the earlier step, so this query sees venues inserted in this
            // same pull.
            var venue = await ctx.Venues.FirstOrDefaultAsync(v => v.SyncId == dto.VenueSyncId);
            if (venue is null) continue;

            var local = await ctx.Events.FirstOrDefaultAsync(e => e.SyncId == dto.SyncId);
            if (local is null)
            {
                ctx.Events.Add(new Event
                {
                    SyncId = dto.SyncId, LastModifiedUtc = dto.LastModifiedUtc,
                    VenueId = venue.Id, EventName = dto.EventName, EventDate = dto.EventDate,
                    Notes = dto.Notes, AgentCollectsPayment = dto.AgentCollectsPayment,
                    CreatedDate = dto.CreatedDate,
                });
                count++;
            }
            else if (dto.LastModifiedUtc > local.LastModifiedUtc)
            {
                local.LastModifiedUtc = dto.LastModifiedUtc;
                // An update also repoints the event to the venue named in the DTO.
                local.VenueId = venue.Id; local.EventName = dto.EventName;
                local.EventDate = dto.EventDate; local.Notes = dto.Notes;
                local.AgentCollectsPayment = dto.AgentCollectsPayment;
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Bookings require both their band and their venue; the event link is optional.
    /// </summary>
    private static async Task<int> ApplyPulledBookings(EventsDbContext ctx, List<BookingSyncDto> dtos)
    {
        var count = 0;
        foreach (var dto in dtos)
        {
            var band = await ctx.Bands.FirstOrDefaultAsync(b => b.SyncId == dto.BandSyncId);
            var venue = await ctx.Venues.FirstOrDefaultAsync(v => v.SyncId == dto.VenueSyncId);
            // A booking whose band or venue cannot be found is skipped entirely, neither inserted
            // nor updated.
            if (band is null || venue is null) continue;

            int? eventId = null;
            if (dto.EventSyncId.HasValue)
            {
                var evt = await ctx.Events.FirstOrDefaultAsync(e => e.SyncId == dto.EventSyncId.Value);
                // An EventSyncId with no local match yields a null EventId instead of skipping the
                // booking.
                eventId = evt?.Id;
            }

            var local = await ctx.Bookings.FirstOrDefaultAsync(b => b.SyncId == dto.SyncId);
            if (local is null)
            {
                ctx.Bookings.Add(new Booking
                {
                    SyncId = dto.SyncId, LastModifiedUtc = dto.LastModifiedUtc,
                    BandId = band.Id, VenueId = venue.Id, EventId = eventId,
                    EventDate = dto.EventDate, ArrivalTime = dto.ArrivalTime,
                    StartTime = dto.StartTime, EndTime = dto.EndTime,
                    EventName = dto.EventName, AgreedFee = dto.AgreedFee,
                    Deposit = dto.Deposit, TicketPrice = dto.TicketPrice,
                    MemberPrice = dto.MemberPrice, ConcessionPrice = dto.ConcessionPrice,
                    CommissionPercent = dto.CommissionPercent, CommissionFlat = dto.CommissionFlat,
                    CommissionPaid = dto.CommissionPaid, CommissionPaidDate = dto.CommissionPaidDate,
                    VenuePaidArtiste = dto.VenuePaidArtiste, VenuePaidDate = dto.VenuePaidDate,
                    VenuePaidAgent = dto.VenuePaidAgent, VenuePaidAgentDate = dto.VenuePaidAgentDate,
                    ArtistePaid = dto.ArtistePaid, ArtistePaidDate = dto.ArtistePaidDate,
                    EnquirySource = (EnquirySource)dto.EnquirySource,
                    Status = (BookingStatus)dto.Status,
                    EnquiryDate = dto.EnquiryDate, ConfirmedDate = dto.ConfirmedDate,
                    CancelledDate = dto.CancelledDate, CancellationReason = dto.CancellationReason,
                    CancelledBy = (CancelledBy)dto.CancelledBy,
                    RefundPayable = dto.RefundPayable, RefundAmount = dto.RefundAmount,
                    RefundPaid = dto.RefundPaid, RefundPaidDate = dto.RefundPaidDate,
                    Reminder7Sent = dto.Reminder7Sent, Reminder14Sent = dto.Reminder14Sent,
                    Reminder30Sent = dto.Reminder30Sent, LastReminderSentDate = dto.LastReminderSentDate,
                    RescheduledFromId = dto.RescheduledFromId,
                    GoogleEventId = dto.GoogleEventId, GoogleArtisteEventId = dto.GoogleArtisteEventId,
                    SpecialRequirements = dto.SpecialRequirements, Notes = dto.Notes,
                    InvoiceSent = dto.InvoiceSent, InvoiceSentDate = dto.InvoiceSentDate,
                    InvoiceNumber = dto.InvoiceNumber,
                    RowVersion = dto.RowVersion,
                });
                count++;
            }
            else if (dto.LastModifiedUtc > local.LastModifiedUtc)
            {
                local.LastModifiedUtc = dto.LastModifiedUtc;
                // An update rewrites all three links, so an event that no longer resolves clears
                // EventId on the existing row.
                local.BandId = band.Id; local.VenueId = venue.Id; local.EventId = eventId;
                local.EventDate = dto.EventDate; local.ArrivalTime = dto.ArrivalTime;
                local.StartTime = dto.StartTime; local.EndTime = dto.EndTime;
                local.EventName = dto.EventName; local.AgreedFee = dto.AgreedFee;
                local.Deposit = dto.Deposit; local.TicketPrice = dto.TicketPrice;
                local.MemberPrice = dto.MemberPrice; local.ConcessionPrice = dto.ConcessionPrice;
                local.CommissionPercent = dto.CommissionPercent; local.CommissionFlat = dto.CommissionFlat;
                local.CommissionPaid = dto.CommissionPaid; local.CommissionPaidDate = dto.CommissionPaidDate;
                local.VenuePaidArtiste = dto.VenuePaidArtiste; local.VenuePaidDate = dto.VenuePaidDate;
                local.VenuePaidAgent = dto.VenuePaidAgent; local.VenuePaidAgentDate = dto.VenuePaidAgentDate;
                local.ArtistePaid = dto.ArtistePaid; local.ArtistePaidDate = dto.ArtistePaidDate;
                local.EnquirySource = (EnquirySource)dto.EnquirySource;
                local.Status = (BookingStatus)dto.Status;
                local.EnquiryDate = dto.EnquiryDate; local.ConfirmedDate = dto.ConfirmedDate;
                local.CancelledDate = dto.CancelledDate; local.CancellationReason = dto.CancellationReason;
                local.CancelledBy = (CancelledBy)dto.CancelledBy;
                local.RefundPayable = dto.RefundPayable; local.RefundAmount = dto.RefundAmount;
                local.RefundPaid = dto.RefundPaid; local.RefundPaidDate = dto.RefundPaidDate;
                local.Reminder7Sent = dto.Reminder7Sent; local.Reminder14Sent = dto.Reminder14Sent;
                local.Reminder30Sent = dto.Reminder30Sent; local.LastReminderSentDate = dto.LastReminderSentDate;
                local.RescheduledFromId = dto.RescheduledFromId;
                local.GoogleEventId = dto.GoogleEventId; local.GoogleArtisteEventId = dto.GoogleArtisteEventId;
                local.SpecialRequirements = dto.SpecialRequirements; local.Notes = dto.Notes;
                local.InvoiceSent = dto.InvoiceSent; local.InvoiceSentDate = dto.InvoiceSentDate;
                local.InvoiceNumber = dto.InvoiceNumber;
                local.RowVersion = dto.RowVersion;
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Sessions require their booking; a session whose BookingSyncId has no local match is skipped.
    /// </summary>
    private static async Task<int> ApplyPulledBookingSessions(EventsDbContext ctx, List<BookingSessionSyncDto> dtos)
    {
        var count = 0;
        foreach (var dto in dtos)
        {
            var booking = await ctx.Bookings.FirstOrDefaultAsync(b => b.SyncId == dto.BookingSyncId);
            if (booking is null) continue;

            var local = await ctx.BookingSessions.FirstOrDefaultAsync(s => s.SyncId == dto.SyncId);
            if (local is null)
            {
                ctx.BookingSessions.Add(new BookingSession
                {
                    SyncId = dto.SyncId, LastModifiedUtc = dto.LastModifiedUtc,
                    BookingId = booking.Id, SetNumber = dto.SetNumber,
                    StartTime = dto.StartTime, EndTime = dto.EndTime,
                });
                count++;
            }
            else if (dto.LastModifiedUtc > local.LastModifiedUtc)
            {
                local.LastModifiedUtc = dto.LastModifiedUtc;
                // An update may move the session to another booking when the DTO's BookingSyncId
                // has changed.
                local.BookingId = booking.Id; local.SetNumber = dto.SetNumber;
                local.StartTime = dto.StartTime; local.EndTime = dto.EndTime;
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// The link needs both sides: a booking from the earlier step and a sub-agent from the third
    /// step.
    /// </summary>
    private static async Task<int> ApplyPulledBookingSubAgents(EventsDbContext ctx, List<BookingSubAgentSyncDto> dtos)
    {
        var count = 0;
        foreach (var dto in dtos)
        {
            var booking = await ctx.Bookings.FirstOrDefaultAsync(b => b.SyncId == dto.BookingSyncId);
            var subAgent = await ctx.SubAgents.FirstOrDefaultAsync(s => s.SyncId == dto.SubAgentSyncId);
            // If either side is missing the whole link is skipped, even when it already exists
            // locally.
            if (booking is null || subAgent is null) continue;

            var local = await ctx.BookingSubAgents.FirstOrDefaultAsync(bs => bs.SyncId == dto.SyncId);
            if (local is null)
            {
                ctx.BookingSubAgents.Add(new BookingSubAgent
                {
                    SyncId = dto.SyncId, LastModifiedUtc = dto.LastModifiedUtc,
                    BookingId = booking.Id, SubAgentId = subAgent.Id,
                    FeePercent = dto.FeePercent, Paid = dto.Paid, PaidDate = dto.PaidDate,
                });
                count++;
            }
            else if (dto.LastModifiedUtc > local.LastModifiedUtc)
            {
                local.LastModifiedUtc = dto.LastModifiedUtc;
                local.BookingId = booking.Id; local.SubAgentId = subAgent.Id;
                local.FeePercent = dto.FeePercent; local.Paid = dto.Paid; local.PaidDate = dto.PaidDate;
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Reviews require their booking, resolved by SyncId like the sessions.
    /// </summary>
    private static async Task<int> ApplyPulledBookingReviews(EventsDbContext ctx, List<BookingReviewSyncDto> dtos)
    {
        var count = 0;
        foreach (var dto in dtos)
        {
            var booking = await ctx.Bookings.FirstOrDefaultAsync(b => b.SyncId == dto.BookingSyncId);
            if (booking is null) continue;

            var local = await ctx.BookingReviews.FirstOrDefaultAsync(r => r.SyncId == dto.SyncId);
            if (local is null)
            {
                ctx.BookingReviews.Add(new BookingReview
                {
                    SyncId = dto.SyncId, LastModifiedUtc = dto.LastModifiedUtc,
                    BookingId = booking.Id, Rating = (PerformanceRating)dto.Rating,
                    AudienceReaction = dto.AudienceReaction, Professionalism = dto.Professionalism,
                    Notes = dto.Notes, WouldBookAgain = dto.WouldBookAgain,
                    ReviewDate = dto.ReviewDate,
                });
                count++;
            }
            else if (dto.LastModifiedUtc > local.LastModifiedUtc)
            {
                local.LastModifiedUtc = dto.LastModifiedUtc;
                local.BookingId = booking.Id; local.Rating = (PerformanceRating)dto.Rating;
                local.AudienceReaction = dto.AudienceReaction; local.Professionalism = dto.Professionalism;
                local.Notes = dto.Notes; local.WouldBookAgain = dto.WouldBookAgain;
                local.ReviewDate = dto.ReviewDate;
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// The booking is optional for message logs; an unresolved BookingSyncId stores a null
    /// BookingId instead of skipping the log.
    /// </summary>
    private static async Task<int> ApplyPulledMessageLogs(EventsDbContext ctx, List<MessageLogSyncDto> dtos)
    {
        var count = 0;
        foreach (var dto in dtos)
        {
            int? bookingId = null;
            if (dto.BookingSyncId.HasValue)
            {
                var booking = await ctx.Bookings.FirstOrDefaultAsync(b => b.SyncId == dto.BookingSyncId.Value);
                bookingId = booking?.Id;
            }

            var local = await ctx.MessageLogs.FirstOrDefaultAsync(m => m.SyncId == dto.SyncId);
            if (local is null)
            {
                ctx.MessageLogs.Add(new MessageLog
                {
                    SyncId = dto.SyncId, LastModifiedUtc = dto.LastModifiedUtc,
                    TwilioSid = dto.TwilioSid, Channel = (MessageChannel)dto.Channel,
                    ToNumber = dto.ToNumber, ToName = dto.ToName, Body = dto.Body,
                    MessageType = dto.MessageType, BookingId = bookingId,
                    Status = (MessageStatus)dto.Status, ErrorMessage = dto.ErrorMessage,
                    SentDate = dto.SentDate,
                });
                count++;
            }
            else if (dto.LastModifiedUtc > local.LastModifiedUtc)
            {
                // SentDate is written only on insert and is not changed by later updates.
                local.LastModifiedUtc = dto.LastModifiedUtc;
                local.TwilioSid = dto.TwilioSid; local.Channel = (MessageChannel)dto.Channel;
                local.ToNumber = dto.ToNumber; local.ToName = dto.ToName; local.Body = dto.Body;
                local.MessageType = dto.MessageType; local.BookingId = bookingId;
                local.Status = (MessageStatus)dto.Status; local.ErrorMessage = dto.ErrorMessage;
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Both the band and the venue are optional; each unresolved SyncId simply leaves its key null.
    /// </summary>
    private static async Task<int> ApplyPulledDocuments(EventsDbContext ctx, List<DocumentSyncDto> dtos)
    {
        var count = 0;
        foreach (var dto in dtos)
        {
            int? bandId = null;
            if (dto.BandSyncId.HasValue)
            {
                var band = await ctx.Bands.FirstOrDefaultAsync(b => b.SyncId == dto.BandSyncId.Value);
                bandId = band?.Id;
            }
            int? venueId = null;
            if (dto.VenueSyncId.HasValue)
            {
                var venue = await ctx.Venues.FirstOrDefaultAsync(v => v.SyncId == dto.VenueSyncId.Value);
                venueId = venue?.Id;
            }

            var local = await ctx.Documents.FirstOrDefaultAsync(d => d.SyncId == dto.SyncId);
            if (local is null)
            {
                ctx.Documents.Add(new Document
                {
                    SyncId = dto.SyncId, LastModifiedUtc = dto.LastModifiedUtc,
                    BandId = bandId, VenueId = venueId,
                    FileName = dto.FileName, FilePath = dto.FilePath,
                    Category = (DocumentCategory)dto.Category,
                    FileSize = dto.FileSize, UploadDate = dto.UploadDate,
                });
                count++;
            }
            else if (dto.LastModifiedUtc > local.LastModifiedUtc)
            {
                // UploadDate is set only when the document is inserted.
                local.LastModifiedUtc = dto.LastModifiedUtc;
                local.BandId = bandId; local.VenueId = venueId;
                local.FileName = dto.FileName; local.FilePath = dto.FilePath;
                local.Category = (DocumentCategory)dto.Category;
                local.FileSize = dto.FileSize;
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Cost entries require their nominal account; because that step adopts remote SyncIds on Code
    /// matches, entries against seeded codes can resolve here.
    /// </summary>
    private static async Task<int> ApplyPulledCostEntries(EventsDbContext ctx, List<CostEntrySyncDto> dtos)
    {
        var count = 0;
        foreach (var dto in dtos)
        {
            var nomAcc = await ctx.NominalAccounts.FirstOrDefaultAsync(n => n.SyncId == dto.NominalAccountSyncId);
            // An entry whose account cannot be found is skipped and not counted.
            if (nomAcc is null) continue;

            var local = await ctx.CostEntries.FirstOrDefaultAsync(c => c.SyncId == dto.SyncId);
            if (local is null)
            {
                ctx.CostEntries.Add(new CostEntry
                {
                    SyncId = dto.SyncId, LastModifiedUtc = dto.LastModifiedUtc,
                    NominalAccountId = nomAcc.Id, Date = dto.Date,
                    Description = dto.Description, Amount = dto.Amount,
                    Reference = dto.Reference, Notes = dto.Notes,
                    CreatedDate = dto.CreatedDate,
                });
                count++;
            }
            else if (dto.LastModifiedUtc > local.LastModifiedUtc)
            {
                local.LastModifiedUtc = dto.LastModifiedUtc;
                // CreatedDate stays local on update, as in the other types that carry it.
                local.NominalAccountId = nomAcc.Id; local.Date = dto.Date;
                local.Description = dto.Description; local.Amount = dto.Amount;
                local.Reference = dto.Reference; local.Notes = dto.Notes;
                count++;
            }
        }
        return count;
    }

    // --- Mapping methods ---

    private static BandSyncDto MapBandToDto(Band b) => new()
    {
        SyncId = b.SyncId, LastModifiedUtc = b.LastModifiedUtc,
        Name = b.Name, Moniker = b.Moniker ?? "", ArtisteType = (int)b.ArtisteType,
        ContactPerson = b.ContactPerson ?? "", Email = b.Email ?? "",
        Phone = b.Phone ?? "", PhoneAlt = b.PhoneAlt ?? "", PhoneEmergency = b.PhoneEmergency ?? "",
        Address = b.Address ?? "", Town = b.Town ?? "", Postcode = b.Postcode ?? "",
        Latitude = b.Latitude, Longitude = b.Longitude,
        Genre = b.Genre ?? "", Members = b.Members, Rating = (int)b.Rating,
        Region = b.Region ?? "", StandardFee = b.StandardFee,
        MinWeekendFee = b.MinWeekendFee, MinMidWeekFee = b.MinMidWeekFee,
        PaymentDetails = b.PaymentDetails ?? "", Equipment = b.Equipment ?? "",
        Notes = b.Notes ?? "", IsActive = b.IsActive, OnMailingList = b.OnMailingList,
        IsVatRegistered = b.IsVatRegistered, TobSent = b.TobSent, TobSentDate = b.TobSentDate,
        PreferredContact = (int)b.PreferredContact, GoogleCalendarId = b.GoogleCalendarId ?? "",
        CreatedDate = b.CreatedDate, RowVersion = b.RowVersion,
    };

    /// <summary>
    /// Mappers turn null strings into empty ones, so a value that is null on one install arrives as
    /// an empty string on the next and is stored that way. Enums are sent as their integer values,
    /// which the pull casts back.
    /// </summary>
    private static VenueSyncDto MapVenueToDto(Venue v) => new()
    {
        SyncId = v.SyncId, LastModifiedUtc = v.LastModifiedUtc,
        Name = v.Name, Address = v.Address ?? "", City = v.City ?? "",
        PostCode = v.PostCode ?? "", Latitude = v.Latitude, Longitude = v.Longitude,
        Region = v.Region ?? "", VenuePhone = v.VenuePhone ?? "",
        ContactSalute = v.ContactSalute ?? "", ContactPerson = v.ContactPerson ?? "",
        ContactAddress = v.ContactAddress ?? "", Email = v.Email ?? "",
        Phone = v.Phone ?? "", PhoneAlt = v.PhoneAlt ?? "",
        PlayingFrom = v.PlayingFrom, PlayingTo = v.PlayingTo, ArrivalAfter = v.ArrivalAfter,
        SetUpBy = v.SetUpBy, BreaksAllowed = v.BreaksAllowed ?? "",
        BreakTimes = v.BreakTimes ?? "", Frequency = v.Frequency ?? "",
        Style = v.Style ?? "", Type = v.Type ?? "", Payment = v.Payment ?? "",
        Budget = v.Budget, ContractInfo = v.ContractInfo ?? "", Capacity = v.Capacity,
        HasPASystem = v.HasPASystem, HasStage = v.HasStage, HasParking = v.HasParking,
        Facilities = v.Facilities ?? "", VenueType = v.VenueType ?? "",
        Notes = v.Notes ?? "", IsActive = v.IsActive, OnCCList = v.OnCCList,
        PreferredContact = (int)v.PreferredContact,
        CreatedDate = v.CreatedDate, RowVersion = v.RowVersion,
    };

    /// <summary>
    /// Band and Venue are dereferenced directly and must be loaded, which the Include in the push
    /// query ensures; Event is optional and gives a null EventSyncId.
    /// </summary>
    private static BookingSyncDto MapBookingToDto(Booking b) => new()
    {
        SyncId = b.SyncId, LastModifiedUtc = b.LastModifiedUtc,
        BandSyncId = b.Band.SyncId, VenueSyncId = b.Venue.SyncId,
        EventSyncId = b.Event?.SyncId,
        EventDate = b.EventDate, ArrivalTime = b.ArrivalTime,
        StartTime = b.StartTime, EndTime = b.EndTime, EventName = b.EventName ?? "",
        AgreedFee = b.AgreedFee, Deposit = b.Deposit,
        TicketPrice = b.TicketPrice, MemberPrice = b.MemberPrice, ConcessionPrice = b.ConcessionPrice,
        CommissionPercent = b.CommissionPercent, CommissionFlat = b.CommissionFlat,
        CommissionPaid = b.CommissionPaid, CommissionPaidDate = b.CommissionPaidDate,
        VenuePaidArtiste = b.VenuePaidArtiste, VenuePaidDate = b.VenuePaidDate,
        VenuePaidAgent = b.VenuePaidAgent, VenuePaidAgentDate = b.VenuePaidAgentDate,
        ArtistePaid = b.ArtistePaid, ArtistePaidDate = b.ArtistePaidDate,
        EnquirySource = (int)b.EnquirySource, Status = (int)b.Status,
        EnquiryDate = b.EnquiryDate, ConfirmedDate = b.ConfirmedDate,
        CancelledDate = b.CancelledDate, CancellationReason = b.CancellationReason ?? "",
        CancelledBy = (int)b.CancelledBy,
        RefundPayable = b.RefundPayable, RefundAmount = b.RefundAmount,
        RefundPaid = b.RefundPaid, RefundPaidDate = b.RefundPaidDate,
        Reminder7Sent = b.Reminder7Sent, Reminder14Sent = b.Reminder14Sent,
        Reminder30Sent = b.Reminder30Sent, LastReminderSentDate = b.LastReminderSentDate,
        RescheduledFromId = b.RescheduledFromId,
        GoogleEventId = b.GoogleEventId ?? "", GoogleArtisteEventId = b.GoogleArtisteEventId ?? "",
        SpecialRequirements = b.SpecialRequirements ?? "", Notes = b.Notes ?? "",
        InvoiceSent = b.InvoiceSent, InvoiceSentDate = b.InvoiceSentDate,
        InvoiceNumber = b.InvoiceNumber ?? "",
        RowVersion = b.RowVersion,
    };

    /// <summary>
    /// The Booking navigation must be loaded; the push query includes it for this mapper.
    /// </summary>
    private static BookingSessionSyncDto MapBookingSessionToDto(BookingSession s) => new()
    {
        SyncId = s.SyncId, LastModifiedUtc = s.LastModifiedUtc,
        BookingSyncId = s.Booking.SyncId,
        SetNumber = s.SetNumber, StartTime = s.StartTime, EndTime = s.EndTime,
    };

    /// <summary>
    /// Sub-agents carry no foreign keys, so this mapper needs no Include.
    /// </summary>
    private static SubAgentSyncDto MapSubAgentToDto(SubAgent s) => new()
    {
        SyncId = s.SyncId, LastModifiedUtc = s.LastModifiedUtc,
        Name = s.Name, ContactPerson = s.ContactPerson ?? "", Moniker = s.Moniker ?? "",
        StandardFeePercent = s.StandardFeePercent,
        Email = s.Email ?? "", Phone = s.Phone ?? "", Address = s.Address ?? "",
        Notes = s.Notes ?? "", IsActive = s.IsActive,
        PreferredContact = (int)s.PreferredContact,
        CreatedDate = s.CreatedDate,
    };

    /// <summary>
    /// Both navigations are dereferenced, so the push query includes the booking and the sub-agent.
    /// </summary>
    private static BookingSubAgentSyncDto MapBookingSubAgentToDto(BookingSubAgent bs) => new()
    {
        SyncId = bs.SyncId, LastModifiedUtc = bs.LastModifiedUtc,
        BookingSyncId = bs.Booking.SyncId, SubAgentSyncId = bs.SubAgent.SyncId,
        FeePercent = bs.FeePercent, Paid = bs.Paid, PaidDate = bs.PaidDate,
    };

    /// <summary>
    /// The venue's SyncId replaces VenueId; the push query includes Venue for this reason.
    /// </summary>
    private static EventSyncDto MapEventToDto(Event e) => new()
    {
        SyncId = e.SyncId, LastModifiedUtc = e.LastModifiedUtc,
        VenueSyncId = e.Venue.SyncId,
        EventName = e.EventName, EventDate = e.EventDate, Notes = e.Notes ?? "",
        AgentCollectsPayment = e.AgentCollectsPayment, CreatedDate = e.CreatedDate,
    };

    /// <summary>
    /// All fields are copied as they are; Category goes as its integer value.
    /// </summary>
    private static NominalAccountSyncDto MapNominalAccountToDto(NominalAccount n) => new()
    {
        SyncId = n.SyncId, LastModifiedUtc = n.LastModifiedUtc,
        Code = n.Code, Name = n.Name, Category = (int)n.Category,
        IsSystem = n.IsSystem, IsActive = n.IsActive,
    };

    /// <summary>
    /// The nominal account is dereferenced for its SyncId, so it must be loaded by the Include.
    /// </summary>
    private static CostEntrySyncDto MapCostEntryToDto(CostEntry c) => new()
    {
        SyncId = c.SyncId, LastModifiedUtc = c.LastModifiedUtc,
        NominalAccountSyncId = c.NominalAccount.SyncId,
        Date = c.Date, Description = c.Description ?? "", Amount = c.Amount,
        Reference = c.Reference ?? "", Notes = c.Notes ?? "", CreatedDate = c.CreatedDate,
    };

    /// <summary>
    /// The booking is dereferenced for its SyncId; the rating goes as its integer value.
    /// </summary>
    private static BookingReviewSyncDto MapBookingReviewToDto(BookingReview r) => new()
    {
        SyncId = r.SyncId, LastModifiedUtc = r.LastModifiedUtc,
        BookingSyncId = r.Booking.SyncId,
        Rating = (int)r.Rating, AudienceReaction = r.AudienceReaction ?? "",
        Professionalism = r.Professionalism ?? "", Notes = r.Notes ?? "",
        WouldBookAgain = r.WouldBookAgain, ReviewDate = r.ReviewDate,
    };

    /// <summary>
    /// Name, Subject and Body are copied without empty-string defaults, unlike most string fields
    /// in the other mappers.
    /// </summary>
    private static MailingTemplateSyncDto MapMailingTemplateToDto(MailingTemplate t) => new()
    {
        SyncId = t.SyncId, LastModifiedUtc = t.LastModifiedUtc,
        Name = t.Name, Subject = t.Subject, Body = t.Body,
        CreatedDate = t.CreatedDate,
    };

    /// <summary>
    /// Takes the booking SyncId from the lookup built in PushChangesAsync, since logs are loaded
    /// without their booking.
    /// </summary>
    private static MessageLogSyncDto MapMessageLogToDto(MessageLog m, Dictionary<int, Guid> bookingSyncLookup)
    {
        Guid? bookingSyncId = null;
        // A log without a booking, or whose booking id is not in the lookup, is sent with a null
        // BookingSyncId.
        if (m.BookingId.HasValue && bookingSyncLookup.TryGetValue(m.BookingId.Value, out var syncId))
            bookingSyncId = syncId;

        return new MessageLogSyncDto
        {
            SyncId = m.SyncId, LastModifiedUtc = m.LastModifiedUtc,
            TwilioSid = m.TwilioSid ?? "", Channel = (int)m.Channel,
            ToNumber = m.ToNumber ?? "", ToName = m.ToName ?? "",
            Body = m.Body ?? "", MessageType = m.MessageType ?? "",
            BookingSyncId = bookingSyncId,
            Status = (int)m.Status, ErrorMessage = m.ErrorMessage ?? "",
            SentDate = m.SentDate,
        };
    }

    /// <summary>
    /// Band and Venue are optional, so a missing one gives a null SyncId, which the pull stores as
    /// a null key.
    /// </summary>
    private static DocumentSyncDto MapDocumentToDto(Document d) => new()
    {
        SyncId = d.SyncId, LastModifiedUtc = d.LastModifiedUtc,
        BandSyncId = d.Band?.SyncId, VenueSyncId = d.Venue?.SyncId,
        FileName = d.FileName, FilePath = d.FilePath,
        Category = (int)d.Category, FileSize = d.FileSize,
        UploadDate = d.UploadDate,
    };

    /// <summary>
    /// The value is sent exactly as stored, alongside the IsEncrypted flag; a null value becomes an
    /// empty string.
    /// </summary>
    private static AppSettingSyncDto MapAppSettingToDto(AppSetting s) => new()
    {
        SyncId = s.SyncId, LastModifiedUtc = s.LastModifiedUtc,
        Category = s.Category, Key = s.Key,
        Value = s.Value ?? "", IsEncrypted = s.IsEncrypted,
    };
}
