/*
 * Connects a provider with Setup.Connect against the fixture's local server, then checks the model
 * list, the saved config file and the chosen default. It also checks that a base URL without /v1
 * fails with a message that explains the problem.
 */
using Solsavik.Core;
using Xunit;

namespace Solsavik.Tests;

/// <summary>
/// xUnit does not run tests in the "config" collection in parallel with each other, because they
/// change the shared Config.Settings and config file.
/// </summary>
[Collection("config")]
public class SetupTests(FakeProviderFixture fx) : IClassFixture<FakeProviderFixture>
{
    [Fact]
    public async Task Connect_ListsAndSavesTheModelsAndPicksOne_AWrongUrlIsExplained()
    {
        var st = Config.Settings;
        var (provider, model) = (st.Provider, st.Model);
        // Clearing both values lets the later assertion show that Connect itself picked the
        // provider and the model.
        st.Provider = st.Model = null;
        var id = Providers.CustomId("Fake Local");
        try
        {
            var models = await Setup.Connect(id, null, fx.Url + "/v1/", "Fake Local", "openai");
            // The Whisper model is left out; "llama" is preferred to the first model listed.
            Assert.Equal(new[] { "fake-eco", "llama-fake" }, models.Select(m => m.Id));
            Assert.Equal(32768, models[1].Ctx);
            Assert.Same(models, Config.Current.Providers[id].Models);
            Assert.Contains("\"llama-fake\"", File.ReadAllText(Config.ConfigFile));
            Assert.True(Providers.IsConfigured(id));
            Assert.Equal((id, "llama-fake"), (st.Provider, st.Model));

            // Without /v1 the address answers with a web page, not the model list.
            var e = await Assert.ThrowsAsync<Exception>(() => Setup.Connect(id, null, fx.Url));
            Assert.Equal($"Fake Local respondeu algo que não é JSON em {fx.Url}/models. Confira a URL base (normalmente termina em /v1).", e.Message);
        }
        finally
        {
            // Removing the provider and restoring the pair before saving leaves the config file as
            // later tests expect it.
            Config.Current.Providers.Remove(id);
            (st.Provider, st.Model) = (provider, model);
            Config.Save();
        }
    }
}
