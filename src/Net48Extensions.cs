using System.Reflection;

namespace CydeRo.WinShell;

// Members that newer .NET has and net48 lacks.
internal static class Net48Extensions
{
    extension(Environment)
    {
        // The program's own exe: under Mono the process's main module is the mono binary.
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    public static bool StartsWith(this string s, char c) => s.Length > 0 && s[0] == c;

    public static string[] Split(this string s, char separator, StringSplitOptions options) => s.Split(new[] { separator }, options);
}
