/*
 * Checks that Speech.Transcribe refuses with a message while neither Groq nor OpenAI is
 * configured, then transcribes through a "groq" entry pointed at the fixture's server. Wav builds
 * the audio input.
 */
using Solsavik.Core;
using Xunit;

namespace Solsavik.Tests;

[Collection("config")]
public class SpeechTests(FakeProviderFixture fx) : IClassFixture<FakeProviderFixture>
{
    [Fact]
    public async Task Transcribe_UsesTheConfiguredWhisper_OrAsksForOne()
    {
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => Speech.Transcribe(Wav(1), default));
        Assert.Equal("Para usar o microfone, conecte a Groq (gratuita) ou a OpenAI em Provedores — a transcrição usa Whisper.", e.Message);

        // The entry is removed in finally, so other tests start without a transcription provider.
        Config.Current.Providers["groq"] = new ProviderConfig { ApiKey = "gsk_test", BaseUrl = fx.Url + "/v1" };
        try
        {
            // The stand-in lacks whisper-large-v3-turbo (404), so the next model transcribes.
            Assert.Equal("Áudio de 1.5 s (whisper-large-v3)", await Speech.Transcribe(Wav(1.5), default));
        }
        finally { Config.Current.Providers.Remove("groq"); }
    }

    // A WAV as the recorder makes it: 16 kHz, 16-bit, mono.
    static byte[] Wav(double seconds)
    {
        // 16000 samples a second at 2 bytes each is 32000 bytes a second, so 1.5 s gives a
        // 48000-byte data chunk.
        var size = (int)(seconds * 32000);
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // The RIFF size counts the 36 header bytes that follow it plus the data, for a 44-byte
        // header in all.
        w.Write("RIFF"u8); w.Write(36 + size); w.Write("WAVEfmt "u8);
        // The fmt chunk holds a 16-byte body: PCM format 1, one channel, 16000 Hz, 32000 bytes a
        // second, 2-byte blocks and 16 bits per sample.
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(size); w.Write(new byte[size]);
        return ms.ToArray();
    }
}
