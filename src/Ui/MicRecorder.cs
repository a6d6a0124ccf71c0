using System.Diagnostics;
using System.IO;
using NAudio.Wave;

namespace Solsavik.Ui;

/// <summary>Grava o microfone padrão em WAV 16 kHz, 16 bits, mono (o formato do Whisper).</summary>
public sealed class MicRecorder : IDisposable
{
    readonly MemoryStream _pcm = new();
    readonly Stopwatch _clock = new();
    WaveIn? _wave;
    double _level;

    public TimeSpan Elapsed => _clock.Elapsed;

    /// <summary>Pico do último trecho gravado, de 0 a 1.</summary>
    public double Level => Volatile.Read(ref _level);

    public void Start()
    {
        _wave = new WaveIn { WaveFormat = new WaveFormat(16000, 16, 1), BufferMilliseconds = 50 };
        // May run on the capture thread, while Level and the PCM are read on the UI thread.
        _wave.DataAvailable += (_, e) =>
        {
            int peak = 0;
            for (int i = 0; i + 1 < e.BytesRecorded; i += 2) peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(e.Buffer, i)));
            Volatile.Write(ref _level, peak / 32768.0);
            lock (_pcm) _pcm.Write(e.Buffer, 0, e.BytesRecorded);
        };
        try { _wave.StartRecording(); }
        catch (Exception ex) { throw new InvalidOperationException("não consegui abrir o dispositivo de gravação (" + ex.Message + ").", ex); }
        _clock.Start();
    }

    /// <summary>Para, solta o microfone e devolve a gravação como um arquivo WAV completo.</summary>
    public byte[] Stop()
    {
        Dispose();
        byte[] pcm;
        lock (_pcm) pcm = _pcm.ToArray();
        // Cabeçalho RIFF/PCM de 44 bytes.
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms))
        {
            w.Write("RIFF"u8); w.Write(36 + pcm.Length); w.Write("WAVEfmt "u8);
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000);
            w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(pcm.Length);
            w.Write(pcm);
        }
        return ms.ToArray();
    }

    /// <summary>Para e solta o microfone, descartando o que foi gravado.</summary>
    public void Dispose()
    {
        _clock.Stop();
        var w = _wave;
        _wave = null;
        if (w == null) return;
        w.StopRecording();
        w.Dispose();
    }
}
