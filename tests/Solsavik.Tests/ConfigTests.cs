using System.Reflection;
using Solsavik.Core;
using Xunit;

namespace Solsavik.Tests;

[Collection("config")]
public class ConfigTests
{
    static ConfigData Reload() => (ConfigData)typeof(Config).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;

    [Fact]
    public void SettingsSurviveSaveAndLoad_WithUnknownModeNormalised()
    {
        Assert.Equal("auto", Config.Settings.Mode);
        Assert.Equal("high", Config.Settings.Effort);
        Assert.Equal("Ana", Config.Settings.AboutUser);

        Config.Current.Providers["groq-x"] = new ProviderConfig { ApiKey = "k1", Models = [new ModelInfo("m1", "M1", 8000)] };
        Config.Save();

        var again = Reload();
        Assert.Equal("auto", again.Settings.Mode);
        Assert.Equal("Ana", again.Settings.AboutUser);
        Assert.Equal("k1", again.Providers["groq-x"].ApiKey);
        Assert.Equal(8000, again.Providers["groq-x"].Models[0].Ctx);
        Config.Current.Providers.Remove("groq-x");
    }
}
