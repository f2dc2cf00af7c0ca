/*
 * Maps the application's records onto one local SQLite file with Entity Framework Core: bookings,
 * the clients stored as Band, venues, documents, sub-agents, events, nominal accounts, journals,
 * cost entries, reviews, templates, message logs and settings. OnConfiguring opens the file at the
 * AppPaths location and registers the shutdown interceptor. Each save runs UpdateTrackingFields
 * first, which stamps modification times, fills empty SyncIds on inserts and bumps RowVersion on
 * modified Booking, Band and Venue rows. Both Dispose overloads check
 * DatabaseService.Instance.IsShuttingDown to decide whether to swallow disposal errors.
 * OnModelCreating applies conventions to every entity type first, then the keys, lengths,
 * precisions, indexes and delete rules for each entity.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using CyroTec.Helpers;
using CyroTec.Models;
using CyroTec.Services;

namespace CyroTec.Data;

public partial class EventsDbContext : DbContext
{
    // Demo Events (clients)
    public DbSet<Band> Bands { get; set; } = null!;  // Kept as Bands for DB compatibility
    
    // Entities
    public DbSet<Venue> Venues { get; set; } = null!;
    /// <summary>
    /// Each DbSet is the query and insert root for one table; the null! initializer only silences
    /// nullable warnings, because DbContext assigns these properties itself when it is constructed.
    /// </summary>
    public DbSet<Booking> Bookings { get; set; } = null!;
    public DbSet<BookingSession> BookingSessions { get; set; } = null!;
    public DbSet<Document> Documents { get; set; } = null!;
    public DbSet<SubAgent> SubAgents { get; set; } = null!;
    public DbSet<BookingSubAgent> BookingSubAgents { get; set; } = null!;
    public DbSet<Event> Events { get; set; } = null!;
    public DbSet<NominalAccount> NominalAccounts { get; set; } = null!;
    public DbSet<CostEntry> CostEntries { get; set; } = null!;
    public DbSet<BookingReview> BookingReviews { get; set; } = null!;
    public DbSet<MailingTemplate> MailingTemplates { get; set; } = null!;
    public DbSet<MessageLog> MessageLogs { get; set; } = null!;
    public DbSet<AppSetting> AppSettings { get; set; } = null!;
    public DbSet<Journal> Journals { get; set; } = null!;
    public DbSet<JournalLine> JournalLines { get; set; } = null!;
    
    /// <summary>
    /// Static, so code without a context instance can reach the same file that the connection
    /// string opens; it forwards AppPaths.DatabasePath.
    /// </summary>
    public static string GetDatabasePath()
    {
        return AppPaths.DatabasePath;
    }
    
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Pooling=False makes Microsoft.Data.Sqlite release the file when a connection closes
        // rather than keep it in a pool. Foreign Keys=True asks SQLite to enforce the Restrict,
        // Cascade and SetNull rules declared in OnModelCreating at the database level.
        optionsBuilder.UseSqlite($"Data Source={GetDatabasePath()};Pooling=False;Foreign Keys=True");
        // The same shared interceptor instance is registered on every context this class creates.
        optionsBuilder.AddInterceptors(ShutdownInterceptor.Instance);
    }
    
    /// <summary>
    /// Safely dispose the DbContext, handling SQLite file handle releases.
    /// </summary>
    public override void Dispose()
    {
        // Use the helper to safely close database connections
        if (DatabaseService.Instance.IsShuttingDown)
        {
            // During shutdown, a SqliteException or ObjectDisposedException raised while releasing
            // the connection is swallowed so teardown can go on; any other exception type still
            // propagates.
            try
            {
                // Try to properly close the connection
                base.Dispose();
            }
            catch (Microsoft.Data.Sqlite.SqliteException)
            {
                // Ignore any DB disposal errors during shutdown
            }
            catch (ObjectDisposedException)
            {
                // Already disposed - that's fine
            }
        }
        else
        {
            // Outside shutdown, disposal errors are not caught and reach the caller.
            base.Dispose();
        }
    }
    
    /// <summary>
    /// Safely dispose the DbContext asynchronously, handling SQLite file handle releases.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        // Applies the same shutdown rule as Dispose to await using and other async disposal paths.
        if (DatabaseService.Instance.IsShuttingDown)
        {
            try
            {
                // Try to properly close the connection
                await base.DisposeAsync();
            }
            catch (Microsoft.Data.Sqlite.SqliteException)
            {
                // Ignore any DB disposal errors during shutdown
            }
            catch (ObjectDisposedException)
            {
                // Already disposed - that's fine
            }
        }
        else
        {
            await base.DisposeAsync();
        }
    }

    /// <summary>
    /// Auto-update tracking fields before saving
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // Runs before base so the stamped values are part of the change set EF writes. The
        // parameterless SaveChanges() also lands here, because EF routes it through this overload.
        UpdateTrackingFields();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        // The async path must stamp in the same way, or rows saved asynchronously would keep stale
        // LastModifiedUtc and RowVersion values.
        UpdateTrackingFields();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    /// <summary>
    /// Matches properties by name, not by type, so any entity with a property called
    /// LastModifiedUtc or SyncId is covered. RowVersion is bumped only for the three types tested
    /// below.
    /// </summary>
    private void UpdateTrackingFields()
    {
        // Read once, so every row written in the same save gets the same LastModifiedUtc.
        var now = DateTime.UtcNow;
        // Unchanged and Deleted entries are left alone, so a delete never touches the timestamp or
        // version.
        var entries = ChangeTracker.Entries().Where(e => e.State == EntityState.Added || e.State == EntityState.Modified);

        foreach (var entry in entries)
        {
            // Update LastModifiedUtc
            var lastModifiedProperty = entry.Properties.FirstOrDefault(p => p.Metadata.Name == "LastModifiedUtc");
            // An entity without a LastModifiedUtc property is skipped without error.
            if (lastModifiedProperty != null)
            {
                lastModifiedProperty.CurrentValue = now;
            }

            // Auto-generate SyncId for new entities
            if (entry.State == EntityState.Added)
            {
                var syncIdProperty = entry.Properties.FirstOrDefault(p => p.Metadata.Name == "SyncId");
                // Only Guid.Empty is replaced, so a SyncId the caller has already set is kept as
                // it is.
                if (syncIdProperty != null && syncIdProperty.CurrentValue is Guid guid && guid == Guid.Empty)
                {
                    syncIdProperty.CurrentValue = Guid.NewGuid();
                }
            }

            // Increment RowVersion for Booking/Band/Venue on modify
            if (entry.State == EntityState.Modified)
            {
                // With default change detection, SaveChanges picks up this direct edit, while the
                // original value stays the one loaded from the database. Example: a Booking loaded
                // with RowVersion 4 is saved as 5. Because RowVersion is a concurrency token, the
                // UPDATE matches only where the column is still 4, so if another context already
                // wrote 5, no row matches and EF throws a concurrency exception.
                if (entry.Entity is Booking booking) booking.RowVersion++;
                else if (entry.Entity is Band band) band.RowVersion++;
                else if (entry.Entity is Venue venue) venue.RowVersion++;
            }
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        var emptyStringConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<string, string>(v => v, v => v ?? string.Empty, null);

        // Walks every entity type found by convention, so the converter and the sync defaults also
        // reach types that have no explicit block below, such as Journal.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            var properties = entityType.GetProperties();
            
            foreach (var property in properties)
            {
                // Only non-nullable string properties get the converter; nullable strings are left
                // to hold null.
                if (property.ClrType == typeof(string) && !property.IsNullable)
                {
                    property.SetValueConverter(emptyStringConverter);
                }

                // The seeding SQL inserts rows without sync fields, so the database fills them:
                // a new upper-case Guid (the form Microsoft.Data.Sqlite writes) and the time.
                if (property.Name == "SyncId")
                    property.SetDefaultValueSql("(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(6)))");
                else if (property.Name == "LastModifiedUtc")
                    property.SetDefaultValueSql("CURRENT_TIMESTAMP");
            }
        }

        // Configure Demo Events (stored in Bands table for DB compatibility)
        modelBuilder.Entity<Band>(entity =>
        {
            entity.HasKey(b => b.Id);

            // The 200-character limit goes into the schema, but SQLite does not enforce text
            // lengths itself.
            entity.Property(b => b.Name)
                  .IsRequired()
                  .HasMaxLength(200);

            entity.Property(b => b.Email)
                  .HasMaxLength(200);

            entity.Property(b => b.Phone)
                  .HasMaxLength(50);

            // Precision (10, 2) allows at most 10 digits with 2 after the point, so fees range up
            // to 99,999,999.99.
            entity.Property(b => b.StandardFee)
                  .HasPrecision(10, 2);

            entity.Property(b => b.MinWeekendFee)
                  .HasPrecision(10, 2);

            entity.Property(b => b.MinMidWeekFee)
                  .HasPrecision(10, 2);

            entity.Property(b => b.GoogleCalendarId)
                  .HasMaxLength(256);

            // Concurrency token
            entity.Property(b => b.RowVersion)
                  .IsConcurrencyToken();

            // Unique index on SyncId
            entity.HasIndex(b => b.SyncId)
                  .IsUnique();
        });

        // Configure Venues
        modelBuilder.Entity<Venue>(entity =>
        {
            entity.HasKey(v => v.Id);

            entity.Property(v => v.Name)
                  .IsRequired()
                  .HasMaxLength(200);

            entity.Property(v => v.City)
                  .HasMaxLength(100);

            entity.Property(v => v.PostCode)
                  .HasMaxLength(20);

            entity.Property(v => v.Email)
                  .HasMaxLength(200);

            entity.Property(v => v.Phone)
                  .HasMaxLength(50);

            entity.Property(v => v.Budget)
                  .HasPrecision(10, 2);

            // The venue time-of-day values are stored as TEXT columns, as are the booking and
            // session times further down.
            entity.Property(v => v.PlayingFrom).HasColumnType("TEXT");
            entity.Property(v => v.PlayingTo).HasColumnType("TEXT");
            entity.Property(v => v.ArrivalAfter).HasColumnType("TEXT");
            entity.Property(v => v.SetUpBy).HasColumnType("TEXT");

            // Concurrency token
            entity.Property(v => v.RowVersion)
                  .IsConcurrencyToken();

            // Unique index on SyncId
            entity.HasIndex(v => v.SyncId)
                  .IsUnique();
        });

        // Configure Bookings
        modelBuilder.Entity<Booking>(entity =>
        {
            // Band and Venue are required links with Restrict, so neither can be deleted while a
            // booking still points at it. Event is optional with SetNull, so deleting an event
            // clears EventId on its bookings and keeps the bookings.
            entity.HasKey(b => b.Id);

            // FK to Band (Demo Event) - prevent delete if bookings exist
            entity.HasOne(b => b.Band)
                  .WithMany(band => band.Bookings)
                  .HasForeignKey(b => b.BandId)
                  .OnDelete(DeleteBehavior.Restrict)
                  .IsRequired();

            // FK to Venue - prevent delete if bookings exist
            entity.HasOne(b => b.Venue)
                  .WithMany(v => v.Bookings)
                  .HasForeignKey(b => b.VenueId)
                  .OnDelete(DeleteBehavior.Restrict)
                  .IsRequired();

            // Venue.Bookings collection is not auto-included
            modelBuilder.Entity<Venue>()
                .Navigation(v => v.Bookings)
                .AutoInclude(false);

            // Band.Bookings collection is not auto-included (Demo Events)
            modelBuilder.Entity<Band>()
                .Navigation(b => b.Bookings)
                .AutoInclude(false);

            // FK to Event - nullable
            entity.HasOne(b => b.Event)
                  .WithMany(ev => ev.Bookings)
                  .HasForeignKey(b => b.EventId)
                  .OnDelete(DeleteBehavior.SetNull)  // Keep booking if event deleted
                  .IsRequired(false);

            entity.Property(b => b.EventName)
                  .HasMaxLength(200);

            // Decimal precision for financial fields
            entity.Property(b => b.AgreedFee)
                  .HasPrecision(10, 2);

            entity.Property(b => b.Deposit)
                  .HasPrecision(10, 2);

            // Precision (5, 2) caps the percentage at 999.99, which holds values such as 12.50.
            entity.Property(b => b.CommissionPercent)
                  .HasPrecision(5, 2);

            entity.Property(b => b.CommissionFlat)
                  .HasPrecision(10, 2);

            entity.Property(b => b.RefundAmount)
                  .HasPrecision(10, 2);

            entity.Property(b => b.TicketPrice)
                  .HasPrecision(10, 2);

            entity.Property(b => b.MemberPrice)
                  .HasPrecision(10, 2);

            entity.Property(b => b.ConcessionPrice)
                  .HasPrecision(10, 2);

            entity.Property(b => b.InvoiceNumber)
                  .HasMaxLength(50);

            entity.Property(b => b.GoogleEventId)
                  .HasMaxLength(256);

            entity.Property(b => b.GoogleArtisteEventId)
                  .HasMaxLength(256);

            entity.Property(b => b.ArrivalTime).HasColumnType("TEXT");
            entity.Property(b => b.StartTime).HasColumnType("TEXT");
            entity.Property(b => b.EndTime).HasColumnType("TEXT");

            // Index for faster queries (no unique constraint to allow multiple events same day)
            entity.HasIndex(b => b.EventDate);

            // Concurrency token
            entity.Property(b => b.RowVersion)
                  .IsConcurrencyToken();

            // Unique index on SyncId
            entity.HasIndex(b => b.SyncId)
                  .IsUnique();
        });

        // Configure BookingSessions (sub-sessions for multi-day bookings)
        modelBuilder.Entity<BookingSession>(entity =>
        {
            // Sessions belong to a booking and are removed with it. The non-unique BookingId index
            // lets one booking hold several sessions.
            entity.HasKey(s => s.Id);

            // FK to Booking - cascade delete sessions when booking deleted
            entity.HasOne(s => s.Booking)
                  .WithMany(b => b.Sessions)
                  .HasForeignKey(s => s.BookingId)
                  .OnDelete(DeleteBehavior.Cascade);

            entity.HasIndex(s => s.BookingId);

            entity.Property(s => s.StartTime).HasColumnType("TEXT");
            entity.Property(s => s.EndTime).HasColumnType("TEXT");

            entity.HasIndex(s => s.SyncId)
                  .IsUnique();
        });

        // Configure Documents
        modelBuilder.Entity<Document>(entity =>
        {
            entity.HasKey(d => d.Id);

            entity.Property(d => d.FileName)
                  .IsRequired()
                  .HasMaxLength(260);

            entity.Property(d => d.FilePath)
                  .IsRequired()
                  .HasMaxLength(500);

            // FK to Band (Demo Event) - optional
            entity.HasOne(d => d.Band)
                  .WithMany(b => b.Documents)
                  .HasForeignKey(d => d.BandId)
                  .OnDelete(DeleteBehavior.Cascade)
                  .IsRequired(false);

            // FK to Venue - optional
            entity.HasOne(d => d.Venue)
                  .WithMany(v => v.Documents)
                  .HasForeignKey(d => d.VenueId)
                  .OnDelete(DeleteBehavior.Cascade)
                  .IsRequired(false);

            // Index for faster queries
            entity.HasIndex(d => d.BandId);
            // Both document links are optional and cascade, so a document goes with its band or
            // venue, while a document with neither link set is never removed by these rules.
            entity.HasIndex(d => d.VenueId);

            // Unique index on SyncId
            entity.HasIndex(d => d.SyncId)
                  .IsUnique();
        });

        // Document collections are not auto-included
        modelBuilder.Entity<Band>()
            .Navigation(b => b.Documents)
            .AutoInclude(false);

        // Configured from the principal side. AutoInclude(false) is the EF default, so queries
        // must call Include to load documents.
        modelBuilder.Entity<Venue>()
            .Navigation(v => v.Documents)
            .AutoInclude(false);

        // Configure SubAgents
        modelBuilder.Entity<SubAgent>(entity =>
        {
            entity.HasKey(s => s.Id);

            entity.Property(s => s.Name)
                  .IsRequired()
                  .HasMaxLength(200);

            entity.Property(s => s.Email)
                  .HasMaxLength(200);

            entity.Property(s => s.Phone)
                  .HasMaxLength(50);

            // Index for faster queries
            entity.HasIndex(s => s.SyncId)
                  .IsUnique();
        });

        // Configure BookingSubAgents (M:N relationship)
        modelBuilder.Entity<BookingSubAgent>(entity =>
        {
            // A join entity with its own Id. BookingId is indexed but not unique, so one booking
            // can link several sub-agents. Deleting a booking removes its links, but a sub-agent
            // that is still linked cannot be deleted.
            entity.HasKey(bs => bs.Id);

            // FK to Booking - cascade delete
            entity.HasOne(bs => bs.Booking)
                  .WithMany(b => b.BookingSubAgents)
                  .HasForeignKey(bs => bs.BookingId)
                  .OnDelete(DeleteBehavior.Cascade);

            // FK to SubAgent - prevent delete if bookings reference
            entity.HasOne(bs => bs.SubAgent)
                  .WithMany(sa => sa.BookingSubAgents)
                  .HasForeignKey(bs => bs.SubAgentId)
                  .OnDelete(DeleteBehavior.Restrict);

            // Uses the same (5, 2) percentage range as CommissionPercent.
            entity.Property(bs => bs.FeePercent)
                  .HasPrecision(5, 2);

            // Index for faster queries
            entity.HasIndex(bs => bs.BookingId);
            entity.HasIndex(bs => bs.SyncId)
                  .IsUnique();
        });

        // Configure Events
        modelBuilder.Entity<Event>(entity =>
        {
            // WithMany() with no argument gives Venue no collection of events, and Restrict blocks
            // deleting a venue that an event still references.
            entity.HasKey(e => e.Id);

            entity.Property(e => e.EventName)
                  .IsRequired()
                  .HasMaxLength(200);

            // FK to Venue - nullable
            entity.HasOne(e => e.Venue)
                  .WithMany()
                  .HasForeignKey(e => e.VenueId)
                  .OnDelete(DeleteBehavior.Restrict);  // Prevent delete if venue in use

            // Index for faster queries
            entity.HasIndex(e => e.SyncId)
                  .IsUnique();
        });

        // Configure Nominal Accounts (cost categories)
        modelBuilder.Entity<NominalAccount>(entity =>
        {
            entity.HasKey(n => n.Id);

            entity.Property(n => n.Code)
                  .IsRequired()
                  .HasMaxLength(10);

            entity.Property(n => n.Name)
                  .IsRequired()
                  .HasMaxLength(200);

            // Code, at most 10 characters, is unique across accounts; saving a second account with
            // an existing code fails with a DbUpdateException.
            entity.HasIndex(n => n.Code)
                  .IsUnique();

            entity.HasIndex(n => n.SyncId)
                  .IsUnique();

            // The seeding SQL leaves these out, so the database fills the model's defaults.
            entity.Property(n => n.Type)
                  .HasDefaultValueSql("0");

            // The quoted '0' suits EF Core's SQLite provider, which stores decimals as TEXT, while
            // Type defaults to the integer 0.
            entity.Property(n => n.Balance)
                  .HasPrecision(10, 2)
                  .HasDefaultValueSql("'0'");
        });

        // Configure Journals: deleting a journal deletes its lines; an account with lines stays.
        modelBuilder.Entity<JournalLine>(entity =>
        {
            entity.HasOne(l => l.Journal)
                  .WithMany(j => j.Lines)
                  .HasForeignKey(l => l.JournalId)
                  .OnDelete(DeleteBehavior.Cascade);

            // WithMany() with no argument leaves NominalAccount without a navigation to its
            // journal lines, unlike its CostEntries collection.
            entity.HasOne(l => l.NominalAccount)
                  .WithMany()
                  .HasForeignKey(l => l.NominalAccountId)
                  .OnDelete(DeleteBehavior.Restrict);

            // Debits and credits are separate columns, with the same (10, 2) precision as the
            // other money fields.
            entity.Property(l => l.DebitAmount).HasPrecision(10, 2);
            entity.Property(l => l.CreditAmount).HasPrecision(10, 2);
        });

        // Configure Cost Entries
        modelBuilder.Entity<CostEntry>(entity =>
        {
            entity.HasKey(c => c.Id);

            entity.HasOne(c => c.NominalAccount)
                  .WithMany(n => n.CostEntries)
                  .HasForeignKey(c => c.NominalAccountId)
                  .OnDelete(DeleteBehavior.Restrict);  // Prevent delete if costs exist

            entity.Property(c => c.Amount)
                  .HasPrecision(10, 2);

            entity.Property(c => c.Description)
                  .HasMaxLength(500);

            entity.Property(c => c.Reference)
                  .HasMaxLength(100);

            // Index for faster queries
            entity.HasIndex(c => c.Date);
            // Date is indexed without uniqueness, so many costs can share a date; only SyncId must
            // be unique.
            entity.HasIndex(c => c.SyncId)
                  .IsUnique();
        });

        // Configure Booking Reviews
        modelBuilder.Entity<BookingReview>(entity =>
        {
            entity.HasKey(r => r.Id);

            // One-to-one link: HasForeignKey<BookingReview> puts the key on the review row, and
            // the unique BookingId index below lets the database refuse a second review for the
            // same booking.
            entity.HasOne(r => r.Booking)
                  .WithOne(b => b.Review)
                  .HasForeignKey<BookingReview>(r => r.BookingId)
                  .OnDelete(DeleteBehavior.Cascade);

            entity.Property(r => r.AudienceReaction)
                  .HasMaxLength(500);

            entity.Property(r => r.Professionalism)
                  .HasMaxLength(500);

            entity.Property(r => r.Notes)
                  .HasMaxLength(1000);

            // Unique one review per booking
            entity.HasIndex(r => r.BookingId)
                  .IsUnique();

            entity.HasIndex(r => r.SyncId)
                  .IsUnique();
        });

        // Configure Mailing Templates
        modelBuilder.Entity<MailingTemplate>(entity =>
        {
            entity.HasKey(t => t.Id);

            entity.Property(t => t.Name)
                  .IsRequired()
                  .HasMaxLength(100);

            entity.Property(t => t.Subject)
                  .IsRequired()
                  .HasMaxLength(200);

            entity.Property(t => t.Body)
                  .IsRequired();

            // Templates are identified by a unique Name; saving a second template with an existing
            // name fails.
            entity.HasIndex(t => t.Name)
                  .IsUnique();

            entity.HasIndex(t => t.SyncId)
                  .IsUnique();
        });

        // Configure Message Logs
        modelBuilder.Entity<MessageLog>(entity =>
        {
            entity.HasKey(m => m.Id);

            entity.Property(m => m.TwilioSid)
                  .HasMaxLength(50);

            entity.Property(m => m.ToNumber)
                  .HasMaxLength(20);

            entity.Property(m => m.ToName)
                  .HasMaxLength(200);

            entity.Property(m => m.MessageType)
                  .HasMaxLength(100);

            // Index for faster queries
            entity.HasIndex(m => m.SentDate);
            // BookingId is indexed for lookup of a booking's messages; no relationship or delete
            // rule for it is declared in this method.
            entity.HasIndex(m => m.BookingId);
            entity.HasIndex(m => m.SyncId)
                  .IsUnique();
        });

        // Configure App Settings (key/value store)
        modelBuilder.Entity<AppSetting>(entity =>
        {
            entity.HasKey(s => s.Id);

            entity.Property(s => s.Category)
                  .IsRequired()
                  .HasMaxLength(50);

            entity.Property(s => s.Key)
                  .IsRequired()
                  .HasMaxLength(100);

            entity.Property(s => s.Value)
                  .HasMaxLength(2000);

            // The composite unique index makes Category plus Key identify a setting. The same Key
            // can appear under different categories but only once within one: ("Email", "Host")
            // and ("Sms", "Host") can both exist, but not two ("Email", "Host") rows.
            entity.HasIndex(s => new { s.Category, s.Key })
                  .IsUnique();

            entity.HasIndex(s => s.SyncId)
                  .IsUnique();
        });
    }
}
