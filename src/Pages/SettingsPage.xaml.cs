/*
 * Lets the user view and edit the app's configuration, with each section reading and writing
 * through its own service or settings class. The constructor calls LoadSettings once, and
 * LoadSettings fills every control while _loading is set. That flag makes the selection handlers,
 * which save immediately, ignore those programmatic changes. Sections that need complete input
 * pass their fields through RequireAsync, which stops at the first blank field with a dialog. The
 * test-send and connectivity buttons save the form first, so each check runs against what is on
 * screen. Handlers that send, sign in, save agent details, pick a folder or build the guide catch
 * exceptions and show them in a dialog.
 */
using CyroTec.Helpers;
using CyroTec.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage.Pickers;
using Windows.System;

namespace CyroTec.Pages;

/// <summary>
/// Email, SMS, agent details, theme, sync server, Google Calendar, photo storage, licence status
/// and the user guide.
/// </summary>
public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// The agent's own calendar, in the Google settings category where GoogleCalendarService reads
    /// it ("primary", the signed-in account's main calendar, when unset).
    /// </summary>
    private const string GoogleCategory = "Google";
    private const string AgentCalendarKey = "AgentCalendarId";

    /// <summary>
    /// True only while LoadSettings fills the controls, so the theme and photo-provider handlers
    /// don't save the values being loaded.
    /// </summary>
    private bool _loading;

    public SettingsPage()
    {
        InitializeComponent();
        LoadSettings();
    }

    // ===== LOAD =====
    private void LoadSettings()
    {
        _loading = true;

        var smtp = EmailService.Instance.LoadSettings();
        SmtpHostTextBox.Text = smtp.Host;
        SmtpPortBox.Value = smtp.Port;
        SmtpUsernameTextBox.Text = smtp.Username;
        // Password boxes get the stored secrets back, so saving without edits writes the same
        // values again.
        SmtpPasswordBox.Password = smtp.Password;
        SmtpFromNameTextBox.Text = smtp.FromName;
        SmtpFromEmailTextBox.Text = smtp.FromEmail;
        SmtpSslToggle.IsOn = smtp.UseSsl;

        var twilio = TwilioService.Instance.LoadSettings();
        TwilioSidTextBox.Text = twilio.AccountSid;
        TwilioTokenBox.Password = twilio.AuthToken;
        TwilioFromTextBox.Text = twilio.FromNumber;

        var agent = AgentSettings.Load();
        AgentNameTextBox.Text = agent.Name;
        AgentTaglineTextBox.Text = agent.Tagline;
        AgentSignatureTextBox.Text = agent.SignatureName;
        AgentPhoneTextBox.Text = agent.Phone;
        AgentEmailTextBox.Text = agent.Email;
        AgentWebsiteTextBox.Text = agent.Website;
        AgentLogoPathTextBox.Text = agent.LogoPath;
        AgentBankNameTextBox.Text = agent.BankName;
        AgentSortCodeTextBox.Text = agent.SortCode;
        AgentAccountNumberTextBox.Text = agent.AccountNumber;
        AgentPaymentReferenceTextBox.Text = agent.PaymentReference;

        ThemeCombo.ItemsSource = ThemeService.ThemeNames;
        // Setting SelectedItem here fires ThemeCombo_SelectionChanged, which returns early because
        // _loading is still true.
        ThemeCombo.SelectedItem = ThemeService.Instance.LoadTheme();

        SyncUrlTextBox.Text = SyncService.Instance.GetApiUrl();
        SyncKeyBox.Password = SyncService.Instance.GetApiKey();

        AgentCalendarTextBox.Text = AppSettingsService.Instance.Get(GoogleCategory, AgentCalendarKey, "primary");
        RefreshGoogleStatus();

        // Unavailable providers are listed with a suffix instead of being hidden. The Id travels
        // separately from the shown label so the selection handler can pass it on.
        var providers = PhotoStorageService.Instance.GetAvailableProviders()
            .Select(p => new ProviderRow
            {
                Id = p.Id,
                Label = p.IsAvailable ? p.DisplayName : $"{p.DisplayName} (not available)"
            })
            .ToList();
        PhotoProviderCombo.ItemsSource = providers;
        // Selects the row whose Id matches the active provider. With no active provider, or no
        // match, nothing is selected.
        PhotoProviderCombo.SelectedItem = providers.FirstOrDefault(p => p.Id == PhotoStorageService.Instance.ActiveProvider?.ProviderId);
        RefreshOneDriveFolder();

        RefreshLicenceStatus();

        // Cleared only after every control is filled, so later selections by the user do save.
        _loading = false;
    }

    /// <summary>
    /// Refuses the first field left empty, naming it; the services need all of them.
    /// </summary>
    private async Task<bool> RequireAsync(params (string Value, string Label)[] fields)
    {
        // FirstOrDefault on value tuples returns (null, null) when every field has text, so a null
        // Label means nothing is missing. Fields are checked in the order passed, so only the
        // first blank one is reported.
        var missing = fields.FirstOrDefault(f => string.IsNullOrWhiteSpace(f.Value));
        if (missing.Label == null) return true;
        // For the label "Port" this shows the title "Port Required" and the text "Enter the Port."
        await ShowDialog($"{missing.Label} Required", $"Enter the {missing.Label}.");
        return false;
    }

    // ===== EMAIL =====
    private async Task<bool> SaveSmtpAsync()
    {
        // An empty NumberBox holds NaN, which becomes an empty value here so that Port is
        // reported. Any number becomes a non-empty string and passes.
        if (!await RequireAsync(
                (SmtpHostTextBox.Text, "SMTP Server"),
                (double.IsNaN(SmtpPortBox.Value) ? "" : "port", "Port"),
                (SmtpUsernameTextBox.Text, "Username"),
                (SmtpPasswordBox.Password, "Password"),
                (SmtpFromEmailTextBox.Text, "From Email")))
            return false;

        // Text fields are trimmed, but the password is saved exactly as typed. The cast to int
        // drops any fraction of the port value.
        EmailService.Instance.SaveSettings(new SmtpSettings
        {
            Host = SmtpHostTextBox.Text.Trim(),
            Port = (int)SmtpPortBox.Value,
            Username = SmtpUsernameTextBox.Text.Trim(),
            Password = SmtpPasswordBox.Password,
            FromName = SmtpFromNameTextBox.Text.Trim(),
            FromEmail = SmtpFromEmailTextBox.Text.Trim(),
            UseSsl = SmtpSslToggle.IsOn
        });
        return true;
    }

    private async void SaveSmtpButton_Click(object sender, RoutedEventArgs e)
    {
        // Nothing more is shown when validation fails, because RequireAsync has already shown its
        // dialog.
        if (await SaveSmtpAsync())
            await ShowDialog("Email Settings Saved", "Your SMTP settings have been saved.");
    }

    private async void SendTestEmailButton_Click(object sender, RoutedEventArgs e)
    {
        // The test sends with the saved settings, so the form is saved first.
        if (!await RequireAsync((TestEmailTextBox.Text, "test email address")) || !await SaveSmtpAsync())
            return;
        // The send is reached only after both checks pass, the test address first and the form
        // save second. Any exception from the send is shown rather than thrown.
        try
        {
            await EmailService.Instance.SendTestEmailAsync(TestEmailTextBox.Text.Trim());
            await ShowDialog("Test Email Sent", $"A test email was sent to {TestEmailTextBox.Text.Trim()}.");
        }
        catch (Exception ex)
        {
            await ShowDialog("Test Email Failed", ex.Message);
        }
    }

    // ===== TWILIO =====
    private async Task<bool> SaveTwilioAsync()
    {
        if (!await RequireAsync(
                (TwilioSidTextBox.Text, "Account SID"),
                (TwilioTokenBox.Password, "Auth Token"),
                (TwilioFromTextBox.Text, "From Number")))
            return false;

        // As with email, the SID and number are trimmed while the token is kept as typed.
        TwilioService.Instance.SaveSettings(new TwilioSettings
        {
            AccountSid = TwilioSidTextBox.Text.Trim(),
            AuthToken = TwilioTokenBox.Password,
            FromNumber = TwilioFromTextBox.Text.Trim()
        });
        return true;
    }

    private async void SaveTwilioButton_Click(object sender, RoutedEventArgs e)
    {
        if (await SaveTwilioAsync())
            await ShowDialog("Twilio Settings Saved", "Your Twilio settings have been saved.");
    }

    private async void SendTestSmsButton_Click(object sender, RoutedEventArgs e)
    {
        // Requires a test number first and then saves the Twilio form, so the test SMS uses
        // exactly what is on screen.
        if (!await RequireAsync((TestSmsTextBox.Text, "test mobile number")) || !await SaveTwilioAsync())
            return;
        try
        {
            await TwilioService.Instance.SendTestSmsAsync(TestSmsTextBox.Text.Trim());
            await ShowDialog("Test SMS Sent", $"A test SMS was sent to {TestSmsTextBox.Text.Trim()}.");
        }
        catch (Exception ex)
        {
            await ShowDialog("Test SMS Failed", ex.Message);
        }
    }

    // ===== AGENT =====
    private async void SaveAgentButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // No field is required here. Every value is trimmed before Save, and any exception
            // Save throws is shown as Save Failed.
            new AgentSettings
            {
                Name = AgentNameTextBox.Text.Trim(),
                Tagline = AgentTaglineTextBox.Text.Trim(),
                SignatureName = AgentSignatureTextBox.Text.Trim(),
                Phone = AgentPhoneTextBox.Text.Trim(),
                Email = AgentEmailTextBox.Text.Trim(),
                Website = AgentWebsiteTextBox.Text.Trim(),
                LogoPath = AgentLogoPathTextBox.Text.Trim(),
                BankName = AgentBankNameTextBox.Text.Trim(),
                SortCode = AgentSortCodeTextBox.Text.Trim(),
                AccountNumber = AgentAccountNumberTextBox.Text.Trim(),
                PaymentReference = AgentPaymentReferenceTextBox.Text.Trim()
            }.Save();
            await ShowDialog("Agent Details Saved", "Your agent details have been saved.");
        }
        catch (Exception ex)
        {
            await ShowDialog("Save Failed", ex.Message);
        }
    }

    // ===== THEME =====
    private void ThemeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || ThemeCombo.SelectedItem is not string theme) return;
        ThemeService.Instance.SaveTheme(theme);
        // The theme is saved even when App has no window, but it is applied only when App.Window
        // is set.
        if (((App)Application.Current).Window is { } window)
            ThemeService.ApplyTheme(theme, window);
    }

    // ===== SYNC =====
    private async Task<bool> SaveSyncAsync()
    {
        if (!await RequireAsync((SyncUrlTextBox.Text, "Sync Server Address"), (SyncKeyBox.Password, "API Key")))
            return false;
        AppSettingsService.Instance.Set("Sync", "ApiUrl", SyncUrlTextBox.Text.Trim());
        // The key is trimmed and stored through SetEncrypted, and the address is stored through
        // plain Set. Both go in the "Sync" category.
        AppSettingsService.Instance.SetEncrypted("Sync", "ApiKey", SyncKeyBox.Password.Trim());
        return true;
    }

    private async void SaveSyncButton_Click(object sender, RoutedEventArgs e)
    {
        if (await SaveSyncAsync())
            SyncStatusText.Text = "Saved.";
    }

    private async void CheckSyncButton_Click(object sender, RoutedEventArgs e)
    {
        // The check uses the values just saved, so an incomplete form stops here at the
        // RequireAsync dialog.
        if (!await SaveSyncAsync()) return;
        SyncStatusText.Text = "Checking...";
        // "Checking..." stays on screen until the awaited check returns, then the result text
        // replaces it.
        SyncStatusText.Text = await SyncService.Instance.CheckConnectivityAsync()
            ? "Connected to the sync server."
            : "Could not reach the sync server with this address and key.";
    }

    // ===== GOOGLE CALENDAR =====
    private void RefreshGoogleStatus()
    {
        var signedIn = GoogleCalendarService.Instance.IsSignedIn;
        // The signed-in state decides the text and enables exactly one of the two buttons.
        GoogleStatusText.Text = signedIn
            ? "Signed in. Artiste availability is checked against Google Calendar."
            : "Not signed in. Place client_secrets.json in the app's data folder, then sign in.";
        GoogleSignInButton.IsEnabled = !signedIn;
        GoogleSignOutButton.IsEnabled = signedIn;
    }

    private async void GoogleSignInButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await GoogleCalendarService.Instance.SignInAsync();
        }
        catch (Exception ex)
        {
            await ShowDialog("Google Sign-In Failed", ex.Message);
        }
        // Runs after the catch, so the buttons reflect the outcome whether sign-in succeeded or
        // failed.
        RefreshGoogleStatus();
    }

    private void GoogleSignOutButton_Click(object sender, RoutedEventArgs e)
    {
        GoogleCalendarService.Instance.SignOut();
        RefreshGoogleStatus();
    }

    private async void SaveCalendarButton_Click(object sender, RoutedEventArgs e)
    {
        // A blank ID is refused, so going back to the main calendar means typing "primary".
        if (!await RequireAsync((AgentCalendarTextBox.Text, "Agent Calendar ID"))) return;
        AppSettingsService.Instance.Set(GoogleCategory, AgentCalendarKey, AgentCalendarTextBox.Text.Trim());
        await ShowDialog("Calendar Saved", "Bookings will be added to this calendar.");
    }

    // ===== PHOTOS AND ONEDRIVE =====
    private void PhotoProviderCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || PhotoProviderCombo.SelectedItem is not ProviderRow provider) return;
        // The choice is saved as soon as the selection changes, even for a provider marked not
        // available.
        PhotoStorageService.Instance.SetActiveProvider(provider.Id);
    }

    private void RefreshOneDriveFolder()
    {
        // Shows the chosen folder path, or the unavailable message when AppPaths has no folder.
        OneDriveFolderText.Text = AppPaths.OneDriveFolder ?? AppPaths.OneDriveUnavailableMessage;
    }

    private async void ChooseOneDriveFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new FolderPicker();
            // A desktop WinUI picker has to be initialised with the window handle before it can
            // open.
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(((App)Application.Current).Window);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
            picker.FileTypeFilter.Add("*");
            var folder = await picker.PickSingleFolderAsync();
            // Cancelling the picker returns null and leaves the saved folder unchanged.
            if (folder == null) return;

            AppPaths.SetOneDriveFolder(folder.Path);
            RefreshOneDriveFolder();
        }
        catch (Exception ex)
        {
            await ShowDialog("Choose Folder Failed", ex.Message);
        }
    }

    // ===== LICENCE =====
    private void RefreshLicenceStatus()
    {
        var licence = LicenseClient.Instance;
        // Deactivation is enabled only while the licence is active, but the machine ID is shown
        // either way.
        LicenceStatusText.Text = licence.IsActivated ? $"Licensed to: {licence.CustomerName}" : "Not licensed";
        LicenceMessageText.Text = licence.StatusMessage;
        MachineIdText.Text = $"Machine ID: {licence.MachineId}";
        DeactivateLicenceButton.IsEnabled = licence.IsActivated;
    }

    private async void DeactivateLicenceButton_Click(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmAsync("Deactivate Licence",
                "Deactivate the licence on this machine? The key can then be activated on another machine."))
            return;

        // On failure the service's own status message is shown. Either way, the status is then
        // refreshed here and in the main window, when App.Window is a MainWindow.
        if (!await LicenseClient.Instance.DeactivateAsync())
            await ShowDialog("Deactivation Failed", LicenseClient.Instance.StatusMessage);

        RefreshLicenceStatus();
        (((App)Application.Current).Window as MainWindow)?.UpdateLicenseStatus();
    }

    // ===== USER GUIDE =====
    private async void GenerateGuideButton_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled and the ring keeps spinning until the finally block, so a
        // second click can't start another build while one runs.
        GenerateGuideButton.IsEnabled = false;
        GuideProgressRing.IsActive = true;
        try
        {
            // Creates the exports folder if it is missing, and the guide is written to "User
            // Guide.pdf" inside it.
            Directory.CreateDirectory(AppPaths.ExportsFolder);
            var path = Path.Combine(AppPaths.ExportsFolder, "User Guide.pdf");
            // Generation runs on a worker thread so the page stays responsive, and the finished
            // file is then opened with its default app.
            await Task.Run(() => UserGuideGenerator.Generate(path));
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            await Launcher.LaunchFileAsync(file);
        }
        catch (Exception ex)
        {
            await ShowDialog("User Guide Failed", ex.Message);
        }
        finally
        {
            // Runs after success and after failure, so the button is always re-enabled.
            GuideProgressRing.IsActive = false;
            GenerateGuideButton.IsEnabled = true;
        }
    }

    // ===== DIALOGS =====
    private async Task ShowDialog(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = XamlRootHelper.Get(this)
        };
        await dialog.ShowAsync();
    }

    private async Task<bool> ConfirmAsync(string title, string message)
    {
        // Close ("No") is the default button, so pressing Enter declines. Only the primary button
        // returns true, and any other way of dismissing the dialog counts as No.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            PrimaryButtonText = "Yes",
            CloseButtonText = "No",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRootHelper.Get(this)
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    // ===== NON-XAML TYPES =====
    private sealed class ProviderRow
    {
        /// <summary>
        /// Id is what SetActiveProvider receives, and Label is only display text.
        /// </summary>
        public string Id { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
    }
}
