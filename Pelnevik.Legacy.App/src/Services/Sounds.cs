using System.IO;

namespace Pelnevik.Legacy.App.Services;

/// <summary>Small sounds of this app's own. Nothing is sung or played from anywhere else.</summary>
public sealed class Sounds
{
    /// <summary>
    /// Every wave is written as 16-bit mono at this rate, so the byte rate in the header is Rate *
    /// 2 = 44100.
    /// </summary>
    private const int Rate = 22050;

    private readonly Vault _vault;

    public Sounds(Vault vault) => _vault = vault;

    public void Choose() => Play(ClickWave);
    public void Found() => Play(IgniteWave);
    public void Emerge() => Play(BellWave);

    private void Play(Lazy<byte[]> wave)
    {
        if (!_vault.SoundOn)
        {
            return;
        }
        try
        {
            // SoundPlayer.Play returns at once and plays on its own, so a sound never holds up the
            // caller.
            new System.Media.SoundPlayer(new MemoryStream(wave.Value)).Play();
        }
        catch (Exception e) when (e is InvalidOperationException or TimeoutException or IOException)
        {
            // a sound that will not play is a small nuisance, not a failure worth saying
        }
    }

    private static float[] Click()
    {
        const double Rate = 22050, Seconds = 0.07;
        // 22050 * 0.07 gives 1543 samples, about 70 ms.
        var samples = new float[(int)(Rate * Seconds)];
        for (var i = 0; i < samples.Length; i++)
        {
            var t = i / Rate;
            // At 90 per second the click falls to about 0.2% of its start by its last sample.
            var envelope = Math.Exp(-t * 90.0);
            samples[i] = (float)(envelope * (0.6 * Math.Sin(2 * Math.PI * 1760 * t) + 0.4 * Math.Sin(2 * Math.PI * 2637 * t)) * 0.10);
        }
        return samples;
    }

    // A gentler sound for work that takes a moment (the book, the bundle).
    private static float[] Ignite()
    {
        const double Rate = 22050, Seconds = 0.6;
        var samples = new float[(int)(Rate * Seconds)];
        // A fixed seed makes the breath the same on every run and every machine.
        var random = new Random(7);
        var low = 0.0;
        for (var i = 0; i < samples.Length; i++)
        {
            var t = i / Rate;
            // Each step moves only 4% toward fresh noise, which smooths the noise into a low
            // rumble.
            low += 0.04 * ((random.NextDouble() * 2 - 1) - low);       // a breath, not a hiss
            var swell = Math.Sin(Math.PI * Math.Min(1, t / 0.6));
            var tone = Math.Sin(2 * Math.PI * 220 * t) * Math.Min(1, t / 0.25) * Math.Exp(-t * 4);
            samples[i] = (float)((low * 0.9 * swell + tone * 0.35) * 0.12);
        }
        return samples;
    }

    // A clear single bell struck once at the end of a journey. Plain sine partials with
    // an exponential decay and a very short fade in.
    private static float[] Bell()
    {
        const double Rate = 22050, Seconds = 2.4;
        var samples = new float[(int)(Rate * Seconds)];
        (double Hz, double Weight, double Decay)[] partials =
            [(392.0, 1.0, 1.6), (784.0, 0.5, 2.4), (1081.92, 0.35, 3.2), (2116.8, 0.15, 5.0)];
        for (var i = 0; i < samples.Length; i++)
        {
            var t = i / Rate;
            var value = partials.Sum(p => p.Weight * Math.Exp(-t * p.Decay) * Math.Sin(2 * Math.PI * p.Hz * t));
            // The 5 ms fade-in (about 110 samples) keeps the strike from starting with a jump.
            samples[i] = (float)(value * Math.Min(1, t / 0.005) * 0.07);
        }
        return samples;
    }

    private static byte[] Wave(float[] samples)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            // The RIFF size counts everything after these eight bytes: the 36 header bytes plus 2
            // bytes per sample.
            writer.Write("RIFF"u8); writer.Write(36 + samples.Length * 2);
            writer.Write("WAVEfmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
            // Block align is 2 bytes, one channel of 16 bits.
            writer.Write(Rate); writer.Write(Rate * 2); writer.Write((short)2); writer.Write((short)16);
            writer.Write("data"u8); writer.Write(samples.Length * 2);
            foreach (var s in samples)
            {
                // Clamping keeps a sample at or past 1.0 from wrapping to the opposite sign when
                // cast to short.
                writer.Write((short)Math.Clamp(s * short.MaxValue, short.MinValue, short.MaxValue));
            }
            writer.Flush();
            // ToArray still works here even after the writer closes the stream, so reading it
            // before or after disposal gives the same bytes.
            return stream.ToArray();
        }
    }

    /// <summary>
    /// Each wave is built once, on its first play, and shared by every Sounds instance.
    /// </summary>
    private static readonly Lazy<byte[]> ClickWave = new(() => Wave(Click()));
    private static readonly Lazy<byte[]> IgniteWave = new(() => Wave(Ignite()));
    private static readonly Lazy<byte[]> BellWave = new(() => Wave(Bell()));
}
