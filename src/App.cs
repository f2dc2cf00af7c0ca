namespace CyroTec
{
    using System;
    using Microsoft.UI.Xaml;

    public partial class App : Application
    {
        private Window? m_window;
        public Window? Window => m_window;

        public App()
        {
            InitializeComponent();

            this.UnhandledException += OnUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            // Ensure base directories before anything else.
            Helpers.AppPaths.EnsureDirectories();
            // A restore recorded on the Backup page is put in place before the database is opened.
            Helpers.AppPaths.ApplyPendingRestoreIfAny();
            try
            {
                // Enable QuestPDF Community (free) license
                QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
                // First-launch directory setup, legacy migration and desktop shortcuts
                Helpers.AppPaths.EnsureDirectories();
                // Runs after EnsureDirectories so the target folders exist; any throw here skips
                // the remaining file-system steps, but not database setup.
                Helpers.AppPaths.MigrateFromLegacyIfNeeded();
                Services.TobGenerator.EnsureTobExists();
                Helpers.AppPaths.CreateDesktopShortcutsIfNeeded();
            }
            catch (Exception) { /* non-fatal — app continues with existing data */ }
            try
            {
                var db = Services.DatabaseService.Instance;
                db.InitializeDatabase();
                // Blocks the UI thread until migration finishes, so the window below never opens
                // on a half-migrated schema.
                db.MigrateAsync().GetAwaiter().GetResult();
                Services.AppSettingsService.Instance.MigrateFromIniFiles();
                // Fire-and-forget: geocoding runs in the background while the window opens, and
                // its failures never reach this catch.
                _ = db.GeocodeAllAsync();
                // Poster cleanup runs on a pool thread, so an exception there is not caught here
                // and ends up in OnUnobservedTaskException.
                _ = System.Threading.Tasks.Task.Run(() => { Services.PosterService.Instance.CleanupExpiredPosters(); });
            }
            catch (Exception) { /* non-fatal — app continues with existing data */ }

            // Create window BEFORE anything that throws
            m_window = new MainWindow();
            m_window.Activate();

            // Validate license and launch activation dialog if needed (async)
            if (m_window.Content is FrameworkElement root)
            {
                // Deferred to Loaded so the activation dialog has a loaded visual tree to attach
                // to.
                root.Loaded += async (_, _) =>
                {
                    var mw = (MainWindow)m_window!;
                    try
                    {
                        await Services.LicenseClient.Instance.ValidateOnStartupAsync();
                        if (Services.LicenseClient.Instance.IsActivated)
                        {
                            mw.UpdateLicenseStatus();
                        }
                        else
                        {
                            var (expired, daysRemaining, _) = Helpers.TrialManager.IsTrialExpired();
                            if (!expired)
                            {
                                mw.ShowTrialBanner(daysRemaining);
                            }
                            else
                            {
                                // An expired trial with no activation ends the app; only a
                                // successful activation lets it continue.
                                bool activated = await mw.ShowActivationDialogAsync();
                                if (!activated)
                                {
                                    Microsoft.UI.Xaml.Application.Current.Exit();
                                    return;
                                }
                                mw.UpdateLicenseStatus();
                            }
                        }
                    }
                    catch (Exception _ex)
                    {
                        _ = _ex;
                        // Validation failed: fall back to the trial state
                        var (expired, daysRemaining, _) = Helpers.TrialManager.IsTrialExpired();
                        if (!expired)
                        {
                            mw.ShowTrialBanner(daysRemaining);
                        }
                        else
                        {
                            try
                            {
                                if (!await mw.ShowActivationDialogAsync())
                                {
                                    Microsoft.UI.Xaml.Application.Current.Exit();
                                    return;
                                }
                                mw.UpdateLicenseStatus();
                            }
                            catch
                            {
                                Microsoft.UI.Xaml.Application.Current.Exit();
                            }
                        }
                    }
                };
            }

        // ── Safety net: SQLite errors during shutdown are expected, not crashes ──
        }

        /// <summary>
        /// Walks the whole InnerException chain, so a SqliteException wrapped by EF Core still
        /// counts; null returns false.
        /// </summary>
        private static bool IsSqliteException(Exception? ex)
        {
            for (; ex != null; ex = ex.InnerException)
                if (ex is Microsoft.Data.Sqlite.SqliteException) return true;
            return false;
        }

        private void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
        {
            // During shutdown every UI exception is swallowed; the SQLite check does not change
            // the outcome.
            if (Services.DatabaseService.Instance.IsShuttingDown)
            {
                bool isSqlite = IsSqliteException(e.Exception);
                // Always mark as handled during shutdown.
                e.Handled = true;
                return;
            }
            // Always mark handled so a UI exception does not terminate the app.
            e.Handled = true;
        }

        /// <summary>
        /// The runtime still terminates the process after this event; it cannot be marked handled.
        /// </summary>
        private static void OnDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            if (Services.DatabaseService.Instance.IsShuttingDown)
            {
                if (e.ExceptionObject is Exception ex) IsSqliteException(ex);
            }
        }

        private static void OnUnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            _ = Services.DatabaseService.Instance.IsShuttingDown;
            // Marking the exception observed keeps it from escalating when the faulted task is
            // finalized.
            e.SetObserved();
        }
    }
}
