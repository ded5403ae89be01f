using System.Runtime.CompilerServices;

// The services keep static state (the settings file, the loaded geoid parameters), so the tests
// run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BaselineSolver.Tests
{
    /// <summary>
    /// Points HOME and XDG_DATA_HOME at a fresh temporary folder before any test runs, so the
    /// services never touch the real Documents or application-data folders.
    /// </summary>
    internal static class TestHome
    {
        public static string Root { get; private set; }

        [ModuleInitializer]
        internal static void Init()
        {
            Root = Path.Combine(Path.GetTempPath(), "BaselineSolverTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "Documents"));
            Directory.CreateDirectory(Path.Combine(Root, ".local", "share"));
            Environment.SetEnvironmentVariable("HOME", Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, ".local", "share"));
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, true);
        }

        /// <summary>A new empty folder under the temporary home.</summary>
        public static string NewFolder()
        {
            var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
