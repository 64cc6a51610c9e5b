using CaldeDor.Core;
using CaldeDor.Core.V2;

namespace CaldeDor.App.Services;

public static class AppBranding
{
    /// <summary>
    /// The grade's Persian ordinal, e.g. "سوم" for the third grade. A standalone product has no grade
    /// name.
    /// </summary>
    public static string GradeName(PlanGrade grade) => grade == PlanGrade.None ? "" : PersianPageNumber.FromNumber((int)grade);
}
