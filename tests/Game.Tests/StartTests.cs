/*
 * Runs the built player as a separate dotnet process on a fresh temporary data folder. Console
 * commands are fed through standard input, and the tests check its standard output and the files
 * it leaves. RunPlayer closes input so the player reaches the end of its commands, then waits and
 * requires exit code 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class StartTests
{
    static Process StartPlayer(string dataFolder) => Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Player.dll")}\" \"{dataFolder}\"")
    {
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        UseShellExecute = false,
    });

    static string RunPlayer(string dataFolder, string input)
    {
        using var player = StartPlayer(dataFolder);
        player.StandardInput.Write(input);
        player.StandardInput.Close();
        var output = player.StandardOutput.ReadToEnd();
        player.WaitForExit();
        Assert.Equal(0, player.ExitCode);
        return output;
    }

    [Fact]
    public void StartRunsCommandsAndSavesForTheNextStart()
    {
        var folder = Path.Combine(Path.GetTempPath(), "norvivan-start-" + Guid.NewGuid().ToString("N"));
        // A bad argument to GetResource prints an error, but the run carries on to the quit save,
        // and the exitCheck file is gone after this exit.
        var first = RunPlayer(folder, "PrintTeam\nGetResource food x\n");
        Assert.Contains("cw.char_bat HP:", first);
        Assert.Contains("Error: Command GetResource", first);
        Assert.Contains("Quit save done", first);
        Assert.True(File.Exists(Path.Combine(folder, "sessions.sav")));
        Assert.False(File.Exists(Path.Combine(folder, "exitCheck")));

        // The second start finds the saved file and reads it without a load failure or a crash log
        // copy.
        var second = RunPlayer(folder, "PrintTime\n");
        Assert.Contains("Has save data, trying to read it", second);
        Assert.DoesNotContain("Failed to load save file properly", second);
        Assert.Empty(Directory.GetFiles(folder, "crash-log-copy-*"));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void StartAfterAKilledRunKeepsItsLog()
    {
        var folder = Path.Combine(Path.GetTempPath(), "norvivan-crash-" + Guid.NewGuid().ToString("N"));
        using (var killed = StartPlayer(folder))
        {
            // Reads output until the line starting with Content:, then kills the process before it
            // can shut down.
            while (!killed.StandardOutput.ReadLine().StartsWith("Content:")) { }
            killed.Kill();
            killed.WaitForExit();
        }
        RunPlayer(folder, "PrintTime\n");
        // The next start keeps exactly one copy of the killed run's log.
        var copy = Assert.Single(Directory.GetFiles(folder, "crash-log-copy-*.txt"));
        Assert.Contains("Previous run closed properly.", File.ReadAllText(copy));
        Directory.Delete(folder, true);
    }
}
