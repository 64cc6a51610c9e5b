/*
 * Runs the whole app in the Persian (fa-IR) culture before any window is built.
 */
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Markup;

namespace CaldeDor.App;

public partial class App : Application
{
    public App()
    {
        var culture = new CultureInfo("fa-IR");
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
        // Thread cultures alone don't reach WPF bindings and formatting; overriding the default
        // Language metadata makes every element use fa-IR.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(culture.IetfLanguageTag)));
    }
}
