using System.Globalization;
using System.Speech.Recognition;

namespace Pelnevik.Legacy.App.Services;

/// <summary>
/// Writes a voice note down on this machine with Windows' own speech engine, when
/// that engine is on the machine.
///
/// No engine installed is not an error: the note simply has no writing, and the
/// recording stays on the machine.
/// </summary>
public static class Transcriber
{
    /// <summary>
    /// Windows' engine in the person's language, then one in the same language family,
    /// then an English one. Null if there is none.
    /// </summary>
    public static RecognizerInfo? Recognizer
    {
        get
        {
            try
            {
                var all = SpeechRecognitionEngine.InstalledRecognizers();
                // The first match wins: the exact culture such as "fr-CA", then any "fr", then any
                // English engine.
                return all.FirstOrDefault(r => r.Culture.Name == CultureInfo.CurrentUICulture.Name)
                    ?? all.FirstOrDefault(r => r.Culture.TwoLetterISOLanguageName == CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
                    ?? all.FirstOrDefault(r => r.Culture.TwoLetterISOLanguageName == "en");
            }
            catch (Exception e) when (e is InvalidOperationException or PlatformNotSupportedException or System.Runtime.InteropServices.COMException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// What the recording in the given file says, recognised on this machine - null
    /// when there is no engine or nothing could be read from it.
    /// </summary>
    public static string? WriteDown(string file, TimeSpan? wait = null)
    {
        var recognizer = Recognizer;
        if (recognizer is null)
        {
            return null;
        }
        try
        {
            // A fresh engine is used for each file and disposed afterwards, so separate calls
            // never share state.
            using var engine = new SpeechRecognitionEngine(recognizer);
            engine.LoadGrammar(new DictationGrammar());
            engine.SetInputToWaveFile(file);
            var words = new List<string>();
            using var done = new ManualResetEventSlim();
            engine.SpeechRecognized += (_, e) => words.Add(e.Result.Text);
            // RecognizeCompleted fires at the end of the file, on cancel, or on error, so the wait
            // ends in all of these.
            engine.RecognizeCompleted += (_, _) => done.Set();
            engine.RecognizeAsync(RecognizeMode.Multiple);
            // if the engine does not finish in time, what was heard so far is written down
            if (!done.Wait(wait ?? TimeSpan.FromMinutes(5)))
            {
                // After the cancel, the words gathered so far are still returned.
                engine.RecognizeAsyncCancel();
            }
            // Results are joined with spaces in the order they arrived; an empty recording gives
            // Tidy an empty string.
            return Sorting.Spoken.Tidy(string.Join(" ", words));
        }
        // An unreadable file, a format the engine cannot take, a busy or unsupported
        // recogniser: all mean no written note, never a crash.
        catch (Exception e) when (e is InvalidOperationException or IOException or FormatException or ArgumentException
                                    or System.Runtime.InteropServices.COMException or PlatformNotSupportedException)
        {
            return null;
        }
    }
}
