/*
 * The program's version as both windows show it, read from the assembly (the csproj's Version).
 */
namespace MemberOrganizationSystem.Helpers;

public static class AppInfo
{
    public static string VersionText { get; } = GetVersionText();

    private static string GetVersionText()
    {
        var version = typeof(AppInfo).Assembly.GetName().Version;
        return version is null ? string.Empty : $"v{version.Major}.{version.Minor}.{version.Build}";
    }
}
