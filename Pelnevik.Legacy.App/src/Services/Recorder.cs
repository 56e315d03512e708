using NAudio.Wave;

namespace Pelnevik.Legacy.App.Services;

/// <summary>
/// Records a voice note to a file on this machine.
///
/// Nothing starts on its own: nothing is recording when the window opens, one thing
/// is recording at a time, and there is a word written for the microphone not being
/// free.
/// </summary>
public sealed class Recorder : IDisposable
{
    private WaveInEvent? _input;
    private WaveFileWriter? _writer;
    private DateTime _started;
    private readonly object _gate = new();

    /// <summary>How loud the microphone is, 0 to 1 - it is all there is to go by while talking.</summary>
    public event Action<double>? Level;

    /// <summary>The recording ended by something other than being asked to: the limit, or the microphone giving out.</summary>
    public event Action<string?>? Stopped;

    /// <summary>
    /// Being in the middle of recording rests only on _input; Close always clears it.
    /// </summary>
    public bool Recording => _input is not null;

    public static bool HasMicrophone
    {
        get
        {
            // With no audio device or driver the count can throw instead of giving 0; both cases
            // mean no microphone.
            try { return WaveInEvent.DeviceCount > 0; }
            catch (Exception e) when (e is NAudio.MmException or DllNotFoundException) { return false; }
        }
    }

    /// <summary>Starts writing to <paramref name="file" />. The reason it cannot, when it cannot.</summary>
    public string? Start(string file)
    {
        if (Recording)
        {
            // A second start while already recording is a quiet no-op, so only one recording runs
            // at a time.
            return null;
        }
        if (!HasMicrophone)
        {
            return "No microphone is connected to this PC. Connect one, and press "
                 + "Tell me about this one" + " again.";
        }
        try
        {
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // 16kHz mono 16-bit.
            _input = new WaveInEvent { WaveFormat = new WaveFormat(16000, 16, 1), BufferMilliseconds = 100 };
            _writer = new WaveFileWriter(file, _input.WaveFormat);
            // The handler runs on NAudio's capture thread, not the UI thread, so Level and Stopped
            // arrive there too.
            _input.DataAvailable += (_, e) =>
            {
                // The null check covers a buffer arriving after Close has already cleared the
                // writer.
                lock (_gate)
                {
                    _writer?.Write(e.Buffer, 0, e.BytesRecorded);
                }
                var peak = 0;
                // Samples are 16-bit little-endian pairs; an odd trailing byte is skipped.
                for (var i = 0; i + 1 < e.BytesRecorded; i += 2)
                {
                    peak = Math.Max(peak, Math.Abs(BitConverter.ToInt16(e.Buffer, i)));
                }
                // Dividing by 32768 keeps the level in 0 to 1, since the largest magnitude, from
                // -32768, is 32768.
                Level?.Invoke(peak / 32768.0);
                // Past the limit this raises Stopped on every buffer until someone calls Stop;
                // recording itself does not end here.
                if (DateTime.UtcNow - _started > Sorting.Spoken.Longest)
                {
                    Stopped?.Invoke(null);
                }
            };
            _input.RecordingStopped += (_, e) =>
            {
                // A normal stop has no exception and stays silent; only a failure is reported.
                if (e.Exception is not null)
                {
                    Stopped?.Invoke("The microphone stopped: " + e.Exception.Message);
                }
            };
            // The clock starts before capture so the first buffer already measures against it.
            _started = DateTime.UtcNow;
            _input.StartRecording();
            return null;
        }
        catch (Exception e) when (e is NAudio.MmException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Close undoes a partial start, so the file writer and device are not left open.
            Close();
            return "The microphone could not be used: " + e.Message;
        }
    }

    /// <summary>The length that was heard, handed back - 0 if there was nothing.</summary>
    public double Stop()
    {
        if (!Recording)
        {
            return 0;
        }
        // The length is wall-clock time since Start, not a count of the samples written.
        var seconds = (DateTime.UtcNow - _started).TotalSeconds;
        Close();
        return seconds;
    }

    private void Close()
    {
        // Stopping a device that already failed may throw; the disposal after it must still run.
        try { _input?.StopRecording(); } catch (NAudio.MmException) { }
        _input?.Dispose();
        _input = null;
        // Disposing the writer completes the wave header's lengths; before that the file is not a
        // complete wave.
        lock (_gate)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }

    public void Dispose() => Close();
}
