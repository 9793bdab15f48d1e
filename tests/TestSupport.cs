using System.Diagnostics;
using Xunit;

// The simulator's ports and the shared log folder allow one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public static class TestSupport
{
    /// <summary>
    /// The MariaDB test database that .ci/run creates; ALTEREL_TEST_MARIADB overrides it.
    /// </summary>
    public static string MariaDb =>
        Environment.GetEnvironmentVariable("ALTEREL_TEST_MARIADB")
        ?? "Server=127.0.0.1;Port=3306;Database=alterel_test;User ID=alterel_test;Password=alterel_test;";

    public static string NewTempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "alterel-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static bool WaitUntil(Func<bool> condition, int timeoutMs = 5000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            if (condition()) return true;
            Thread.Sleep(20);
        }
        return condition();
    }
}
