using System.Linq;
using CommandTerminal;
using NorviVan;
using Xunit;

public class ConsoleTests
{
    public ConsoleTests() => TestGame.Start();

    static string Run(string line)
    {
        Terminal.Run(line);
        return Terminal.IssuedError ? Terminal.Shell.IssuedErrorMessage : null;
    }

    [Fact]
    public void MapCommandChangesTheSession()
    {
        var food = Profile.GetSession().resources.GetResourceValue("food");
        Assert.Null(Run("GetResource food 3"));
        Assert.Equal(food + 3, Profile.GetSession().resources.GetResourceValue("food"));
        Assert.Null(Run("GetResource food"));
        Assert.Equal(food + 4, Profile.GetSession().resources.GetResourceValue("food"));
    }

    [Fact]
    public void WordTurnedIntoTeamMemberByItsGenerator()
    {
        var member = Profile.GetSession().teamMembers[0];
        var health = member.health;
        Assert.Null(Run($"ChangeHealthRawMap {member.combatID} -2"));
        Assert.Equal(health - 2, member.health);
        Assert.Contains("found nothing", Run("ChangeHealthRawMap nobody -2"));
    }

    [Fact]
    public void WrongCallsAreRefusedWithoutChange()
    {
        var food = Profile.GetSession().resources.GetResourceValue("food");
        Assert.Contains("could not be found", Run("NoSuchCommand"));
        Assert.Contains("'x'", Run("GetResource food x"));
        Assert.Contains("wrong number of arguments", Run("GetResource"));
        Assert.Contains("wrong number of arguments", Run("GetResource food 1 2"));
        Assert.Equal(food, Profile.GetSession().resources.GetResourceValue("food"));
    }

    [Fact]
    public void HelpListsTheCommandsWithTheirHelp()
    {
        var before = Terminal.Buffer.Logs.Count;
        Assert.Null(Run("help"));
        var lines = Terminal.Buffer.Logs.Skip(before).Select(l => l.message).ToList();
        Assert.Contains(lines, l => l.StartsWith("HEALUNIT: Heal player or enemy unit"));
        Assert.Contains(lines, l => l.StartsWith("GETRESOURCE: <resource> [amount]"));
    }
}
