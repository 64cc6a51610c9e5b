/*
 * Loading overlay that shows a game name and title, with the logo pulsing only while the overlay
 * is visible.
 */
using System.Windows;
using System.Windows.Media.Animation;
using CaldeDor.App.Services;

namespace CaldeDor.App.Views;

public partial class GameLoadingOverlay : System.Windows.Controls.UserControl
{
    public GameLoadingOverlay()
    {
        InitializeComponent();
    }

    public string GameName
    {
        set => LoadingGameName.Text = PersianText.Digits(value);
    }

    public string Title
    {
        set => LoadingTitle.Text = value;
    }

    private void VisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Skips the animation until the named logo element has been assigned.
        if (LoadingLogo is null) return;
        // While visible, opacity runs 0.6 to 1 over 700 ms and back, repeating; passing null when
        // hidden removes the animation.
        LoadingLogo.BeginAnimation(OpacityProperty, IsVisible
            ? new DoubleAnimation(0.6, 1, System.TimeSpan.FromMilliseconds(700)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever }
            : null);
    }
}
