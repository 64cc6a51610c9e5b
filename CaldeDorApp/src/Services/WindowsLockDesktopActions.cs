using System;
using System.Diagnostics;
using System.Windows;
using CaldeDor.Core.V2;

namespace CaldeDor.App.Services;

public interface ILockDesktopActions
{
    void CopyText(string text);
    void OpenProductPage(Uri page);
    void OpenConnectPage();
}

/// <summary>
/// The clipboard and the default browser. Each call may throw; LockPage reports the failure.
/// </summary>
public sealed class WindowsLockDesktopActions : ILockDesktopActions
{
    public void CopyText(string text) => Clipboard.SetText(text);

    public void OpenProductPage(Uri page) => Open(page);

    public void OpenConnectPage() => Open(DesktopProvisioningClient.ConnectPage);

    private static void Open(Uri page) => Process.Start(new ProcessStartInfo(page.AbsoluteUri) { UseShellExecute = true })?.Dispose();
}
