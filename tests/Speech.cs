/*
 * Turns text into recorder-format samples. espeak-ng speaks the text into a WAV file, sox converts
 * it to raw signed 16-bit mono at 16 kHz, and each 16-bit value is divided by 32768 so the samples
 * fall in the range -1 to just under 1. The temporary folder is removed even when a tool fails.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Dormetra.Tests;

/// <summary>Speech clips made with espeak-ng, resampled by sox to the recorder's 16 kHz mono floats.</summary>
internal static class Speech
{
    public static float[] Say(string text)
    {
        var folder = Directory.CreateTempSubdirectory("dormetra-speech").FullName;
        try
        {
            var wav = Path.Combine(folder, "speech.wav");
            var raw = Path.Combine(folder, "speech.raw");
            Run("espeak-ng", "-w", wav, text);
            Run("sox", wav, "-r", "16000", "-c", "1", "-b", "16", "-e", "signed-integer", "-t", "raw", raw);
            var bytes = File.ReadAllBytes(raw);
            // Two bytes make one sample, so a stray trailing byte would be dropped.
            var samples = new float[bytes.Length / 2];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = BitConverter.ToInt16(bytes, 2 * i) / 32768f;
            return samples;
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    private static void Run(string program, params string[] args)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Standard error is read to its end before waiting, so a child that fills the error pipe
        // cannot block while the test waits for it to exit.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // A nonzero exit throws with the tool's error text, so a missing or failing tool stops the
        // test.
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{program} failed: {error}");
    }
}
