using System.IO;
using System.Linq;
using BepInEx.Configuration;
using SolveRa;
using Xunit;

public class HostTests : Game
{
    [Fact]
    public void StartBindsSwitchesAndRunsModules()
    {
        var host = Start();
        Assert.True(File.Exists(CfgPath));
        var switches = host.Config.Keys.Where(k => k.Section == FentetorPlugin.ModulesSection).ToList();
        Assert.NotEmpty(switches);
        Assert.All(host.GetComponents<FentetorModule>(), m => Assert.True(m.enabled));
    }
}
