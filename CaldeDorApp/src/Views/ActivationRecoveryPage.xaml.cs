using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace CaldeDor.App.Views;

/// <summary>
/// A card shown while an offline copy is being activated: a progress bar, a
/// title and a detail line, and an "ادامه بدون اینترنت" bypass action. Once a
/// success message has been shown, the bypass action is hidden and ignored.
/// </summary>
public partial class ActivationRecoveryPage : UserControl
{
    /// <summary>
    /// Raised when the operator takes the explicit "ادامه بدون اینترنت" path.
    /// </summary>
    public event EventHandler? SkipRequested;

    /// <summary>
    /// <c>true</c> only after a success message has been shown.
    /// </summary>
    public bool Succeeded { get; private set; }

    public ActivationRecoveryPage()
    {
        InitializeComponent();
        // The indeterminate pulse follows Windows' "Animation effects" setting.
        RecoveryProgress.IsIndeterminate = SystemParameters.ClientAreaAnimation;
        // Focus is applied on Loaded because the element cannot take focus before it is in the
        // tree.
        Loaded += (_, _) => SkipButton.Focus();
    }

    public void ShowActivationSucceeded()
    {
        Show("نسخه شما فعال شد", "از این پس می‌توانید بدون اینترنت بازی کنید.");
    }

    public void ShowEntering()
    {
        Show("نسخه شما فعال شد", "در حال ورود به یاریزان…");
    }

    private void Show(string title, string detail)
    {
        // Every call overwrites both texts and announces again. Succeeded never goes back to
        // false.
        Succeeded = true;
        // The progress is shown as complete and the bypass action hidden.
        RecoveryProgress.IsIndeterminate = false;
        RecoveryProgress.Value = RecoveryProgress.Maximum;
        SkipButton.Visibility = Visibility.Collapsed;
        RecoveryTitle.Text = title;
        RecoveryDetail.Text = detail;
        // Announce the new text to assistive clients after both setters complete.
        var peer = UIElementAutomationPeer.FromElement(RecoveryTitle)
            ?? UIElementAutomationPeer.CreatePeerForElement(RecoveryTitle);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        // Once a success message has been shown, the bypass is ignored even if Click still
        // arrives.
        if (!Succeeded)
            SkipRequested?.Invoke(this, EventArgs.Empty);
    }
}
