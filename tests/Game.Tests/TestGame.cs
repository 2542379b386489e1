using System;
using System.IO;
using Xunit;

// The game's statics (profile, singletons, frame loop) are shared by the whole run: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The game started once for all tests, as the start program starts it, on a fresh data folder.</summary>
public static class TestGame
{
    /// <summary>
    /// A folder unique to this test run, so saves never mix between runs.
    /// </summary>
    public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "norvivan-tests-" + Guid.NewGuid().ToString("N"));
    static bool started;

    public static void Start()
    {
        // Program.Start runs once per process, and every later test shares the game it started.
        if (started) return;
        started = true;
        Program.Start(DataFolder);
    }
}
