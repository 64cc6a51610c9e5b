using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CaldeDor.App.Services;
using CaldeDor.Core.V2;

namespace CaldeDor.App.Views;

/// <summary>
/// Creates the real licensing classes for the product named on the command line and shows, in
/// turn, the entering screen, the startup recovery of a remembered purchase, or the lock page.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// How long each success message stays before the next screen.
    /// </summary>
    static readonly TimeSpan Pause = TimeSpan.FromSeconds(1.5);
    readonly DesktopAccessController _access = null!;
    readonly PaidActivationCoordinator _activation = null!;
    readonly string? _standaloneTitle;
    readonly string _gameName = "";

    public MainWindow()
    {
        InitializeComponent();
        var args = Environment.GetCommandLineArgs();
        Product product;
        try { product = new Product(args.Length > 1 ? args[1] : "CALDEDOR-G1"); }
        catch (ArgumentException ex)
        {
            MessageBox.Show(ex.Message, "دانوکا", MessageBoxButton.OK, MessageBoxImage.Error);
            Application.Current.Shutdown();
            return;
        }
        var identity = new DeviceIdentityV2(new WindowsFingerprintProvider());
        // Both clients refuse a 3xx themselves, so the handler hands it to them instead of following it.
        var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var roots = Resource("release-roots.json");
        ILicenseVerifier verifier = new SignedArtifactVerifier(new Dictionary<string, string>());
        IDeviceCredentialProvider credentials = new UnprovisionedDeviceCredentials();
        ILocalDeviceEnrollmentProvider? enrollment = null;
        DesktopProvisioningClient? provisioning = null;
        // Only a release whose roots and activation config pass the gate talks to the licensing
        // server; otherwise no signature is accepted and the account connection stays closed.
        if (ReleaseGateOpen(roots))
        {
            verifier = new SignedArtifactVerifier(CommercialReleasePolicy.ReadPublicRoots(roots));
            var local = new VerifiedLocalDeviceEnrollmentProvider(new FileDeviceEnrollmentStore(), verifier, identity, () => { using var key = new CngDeviceKeyStore(); return key.ExportPublicKey(); });
            provisioning = new DesktopProvisioningClient(http, identity, () => new CngDeviceKeyStore(), local, new FilePendingPairingStore());
            (enrollment, credentials) = (local, provisioning);
        }
        _access = new DesktopAccessController(identity, product, verifier, new FileLicenseStore(), new DesktopV2Client(http, credentials), enrollment, provisioning);
        _activation = new PaidActivationCoordinator(_access, new FileActivationIntentStore());
        _activation.Activated += Activation_Activated;
        _standaloneTitle = StandaloneCatalog.BySku(product.Sku)?.Title;
        _gameName = _standaloneTitle ?? "دانوکا — پایه " + AppBranding.GradeName(_access.Grade);
        Title = _gameName;
        Closed += (_, _) => { _activation.Dispose(); _access.Dispose(); };
        if (_access.CanEnter) Enter();
        else if (_activation.HasPendingIntent && _activation.CanCheckOnline) Recover();
        else ShowLock();
    }

    static bool ReleaseGateOpen(string roots)
    {
        try
        {
            CommercialReleasePolicy.EnsureCommercialRelease(roots, Resource("approved-release-roots.json"), Resource("activation-config.json"));
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or FormatException or CryptographicException or KeyNotFoundException or InvalidOperationException or ArgumentException)
        {
            return false;
        }
    }

    static string Resource(string name)
    {
        using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream(name) ?? throw new InvalidDataException("Missing resource " + name + ".");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Checks a remembered purchase once; a skip keeps the intent and shows the lock page, and so does
    /// a check that ends without activation.
    /// </summary>
    async void Recover()
    {
        var page = new ActivationRecoveryPage();
        page.SkipRequested += (_, _) => { _activation.Stop(false); ShowLock(); };
        Content = page;
        await _activation.StartStartupRecoveryAsync();
        if (Content == page && !_access.IsPurchased) ShowLock();
    }

    void ShowLock()
    {
        var page = new LockPage(_access, activation: _activation, productTitle: _standaloneTitle);
        page.HideBack();
        page.Activated += async (_, _) => { page.ShowEntering(); await Task.Delay(Pause); Enter(); };
        page.TrialStarted += (_, _) => Enter();
        Content = page;
    }

    /// <summary>
    /// The coordinator's activation is shown on the page in front, which then enters.
    /// </summary>
    async void Activation_Activated(object? sender, EventArgs e)
    {
        if (!Dispatcher.CheckAccess()) { _ = Dispatcher.BeginInvoke(() => Activation_Activated(sender, e)); return; }
        if (Content is ActivationRecoveryPage recovery) { recovery.ShowActivationSucceeded(); await Task.Delay(Pause); recovery.ShowEntering(); }
        else if (Content is LockPage page) { page.ShowActivationSucceeded(); await Task.Delay(Pause); page.ShowEntering(); }
        else return;
        await Task.Delay(Pause);
        Enter();
    }

    /// <summary>
    /// The game itself is not part of this program; entering shows its loading screen.
    /// </summary>
    void Enter()
    {
        if (Content is GameLoadingOverlay) return;
        Content = new GameLoadingOverlay { GameName = _gameName, Title = "در حال ورود به بازی…" };
    }
}
