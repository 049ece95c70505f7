/*
 * Walks up from the test output folder to the directory holding PilotFilesListener.sln, puts its
 * stubs/cadtool folder first on PATH, and returns that directory.
 */
using System;
using System.IO;

namespace PilotFilesListener.Tests
{
    /// <summary>Puts the stand-in CAD tool of stubs/cadtool on PATH for the tests.</summary>
    internal static class TestEnvironment
    {
        /// <summary>
        /// The PATH change runs when this field is first initialized.
        /// </summary>
        public static readonly string RepositoryRoot = FindRoot();

        private static string FindRoot()
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "PilotFilesListener.sln")))
                dir = Path.GetDirectoryName(dir);
            var tools = Path.Combine(dir, "stubs", "cadtool");
            var path = Environment.GetEnvironmentVariable("PATH");
            // Contains is a substring check, so the folder is not added again if PATH already
            // mentions it.
            if (!path.Contains(tools))
                Environment.SetEnvironmentVariable("PATH", tools + Path.PathSeparator + path);
            return dir;
        }
    }
}
