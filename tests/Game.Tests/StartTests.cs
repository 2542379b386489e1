using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class StartTests
{
    static string RunPlayer(string dataFolder, string input)
    {
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Player.dll")}\" \"{dataFolder}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        using var player = Process.Start(start);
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
        var first = RunPlayer(folder, "PrintTeam\nGetResource food x\n");
        Assert.Contains("cw.char_bat HP:", first);
        Assert.Contains("Error: Command GetResource", first);
        Assert.Contains("Quit save done", first);
        Assert.True(File.Exists(Path.Combine(folder, "sessions.sav")));

        var second = RunPlayer(folder, "PrintTime\n");
        Assert.Contains("Has save data, trying to read it", second);
        Assert.DoesNotContain("Failed to load save file properly", second);
        Directory.Delete(folder, true);
    }
}
