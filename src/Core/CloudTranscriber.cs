using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Dormetra.Models;

namespace Dormetra.Core
{
    /// <summary>
    /// Cloud-based speech-to-text transcriber using Dormetra's API.
    /// </summary>
    public sealed class CloudTranscriber : IDisposable
    {
        // Trim silent/quiet leading and trailing samples before encoding+upload.
        private const float SilenceTrimThreshold = 0.002f;
        /// <summary>
        /// Keeps 200 ms around the loud span so soft onsets and endings survive the trim.
        /// </summary>
        private const int SilenceTrimMarginSamples = 3200; // 200 ms at 16 kHz
        private const int MinAudioSamples = 3200; // 200 ms minimum utterance
        private const int SampleRate = 16000;

        // Peak normalization targets. NormMinPeak is the noise-floor cutoff below which we
        // leave the signal alone (don't amplify dead-quiet recordings into hallucinated speech).
        // NormMaxGain caps the multiplier so quiet utterances don't get cranked to clipping.
        private const float NormTargetPeak = 0.9f;
        private const float NormMinPeak = 0.0001f;   // signal below this is treated as dead silence
        private const float NormMaxGain = 30f;
        /// <summary>
        /// The gain must be at least 1.05 before scaling is applied. For example, a peak of 0.88
        /// gives a gain of about 1.02, so the input is returned unchanged.
        /// </summary>
        private const float NormSkipThreshold = 1.05f;

        /// <summary>Last transcribed text for context continuity.</summary>
        private volatile string? _lastTranscription;

        /// <summary>Maximum number of characters of previous transcription used as context.</summary>
        private const int MaxContextChars = 200;

        /// <summary> Raised whenever the transcriber logs a debug/info line. Used for diagnostics + session logs. </summary>
        public event Action<string>? OnLog;

        /// <summary>
        /// Response body returned by the transcription API.
        /// </summary>
        private record ApiResponse(string? text, int status, string? originalText, string? translationError);

        /// <summary>
        /// Best-effort HTTP warmup. Waits up to 5 seconds for /v1/warmup;
        /// transcription still performs its own request if this probe times out.
        /// </summary>
        public async Task WarmupAsync()
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post,
                    $"{ApiConstants.EffectiveApiBase}/v1/warmup");
                request.Content = new ByteArrayContent(Array.Empty<byte>());
                // 5s ceiling so a stuck TCP/TLS handshake can't hang the probe indefinitely.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
                // The response is disposed unread, and a non-success status still logs as warmed
                // up; only exceptions count as failure.
                using var resp = await HttpService.Client.SendAsync(request, cts.Token).ConfigureAwait(false);
                OnLog?.Invoke("[CloudTranscriber] API warmed up");
            }
            catch (Exception ex) { OnLog?.Invoke($"[CloudTranscriber] Warmup failed (non-fatal): {ex.Message}"); }
        }

        /// <summary>
        /// Trims, normalizes and encodes the clip, then posts it to /v1/transcribe with the
        /// language, prompt, spelling, output language and the tail of the previous transcription.
        /// Returns null, without a request, when too little sound is left after trimming. A
        /// non-success HTTP status throws with the status in its message.
        /// </summary>
        public async Task<TranscribeResult?> TranscribeAsync(float[] samples, AppSettings settings)
        {
            var trimmed = TrimSilence(samples, SilenceTrimThreshold, SilenceTrimMarginSamples);
            if (trimmed.Length < MinAudioSamples)
            {
                OnLog?.Invoke($"[CloudTranscriber] Skipped: {trimmed.Length} samples left after trimming silence");
                return null;
            }
            var ogg = SamplesToOggOpus(PeakNormalize(trimmed));

            var context = _lastTranscription;
            if (context != null && context.Length > MaxContextChars)
                context = context[^MaxContextChars..];
            var query = new List<string>();
            foreach (var (name, value) in new[]
            {
                ("language", settings.LanguageCode),
                ("prompt", settings.LanguagePrompt),
                ("spelling", settings.SpellingVariant),
                ("outputLanguage", settings.OutputLanguageName),
                ("context", context),
            })
            {
                if (!string.IsNullOrEmpty(value))
                    query.Add($"{name}={Uri.EscapeDataString(value)}");
            }

            using var request = new HttpRequestMessage(HttpMethod.Post,
                $"{ApiConstants.EffectiveApiBase}/v1/transcribe?{string.Join("&", query)}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer",
                await CredentialManager.Instance.GetAccessTokenAsync().ConfigureAwait(false));
            request.Content = new ByteArrayContent(ogg);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("audio/ogg");

            OnLog?.Invoke($"[CloudTranscriber] POST /v1/transcribe: {trimmed.Length} samples, {ogg.Length} bytes");
            using var response = await HttpService.Client.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                OnLog?.Invoke($"[CloudTranscriber] Transcription failed: HTTP {(int)response.StatusCode}");
                throw new HttpRequestException($"Transcription failed: HTTP {(int)response.StatusCode}");
            }

            var body = await response.Content.ReadFromJsonAsync<ApiResponse>().ConfigureAwait(false)
                ?? throw new HttpRequestException("Transcription failed: empty response");
            var result = new TranscribeResult(body.text ?? "", body.status, body.originalText, body.translationError);
            if (result.Text.Length > 0)
                _lastTranscription = result.Text;
            OnLog?.Invoke($"[CloudTranscriber] Status {result.Status}, {result.Text.Length} chars");
            return result;
        }

        /// <summary>
        /// Encode mono samples to an Ogg/Opus byte stream.
        /// </summary>
        private static byte[] SamplesToOggOpus(float[] samples)
        {
            var opus = OpusEncoder.Encode(samples, SampleRate);
            return OggOpusWriter.Write(opus, SampleRate, 1);
        }

        /// <summary>
        /// Scale the signal so its peak amplitude reaches <see cref="NormTargetPeak"/>, bounded by
        /// <see cref="NormMaxGain"/>. Skips when peak &lt; <see cref="NormMinPeak"/>, otherwise we'd
        /// amplify dead silence and produce hallucinated speech from the noise floor, and skips when
        /// the gain would be below <see cref="NormSkipThreshold"/>.
        /// </summary>
        private static float[] PeakNormalize(float[] samples)
        {
            // Scan for peak amplitude (linear, 0..1 scale).
            float peak = 0f;
            foreach (var s in samples)
            {
                var abs = MathF.Abs(s);
                if (abs > peak) peak = abs;
            }

            // Dead-silence guard: skip when the signal floor is indistinguishable from quantization noise.
            if (peak < NormMinPeak)
                return samples;

            // For example, a peak of 0.01 asks for a gain of 90, which is capped at 30 and gives a
            // peak of 0.3. A peak of 0.1 gets a gain of 9 and reaches 0.9.
            var gain = MathF.Min(NormTargetPeak / peak, NormMaxGain);

            // Already hot enough that boosting is below the audible threshold - skip the allocation.
            if (gain < NormSkipThreshold)
                return samples;

            // A new array is allocated so the caller's samples are never modified. Clamping keeps
            // the output within [-1, 1].
            var result = new float[samples.Length];
            for (int i = 0; i < samples.Length; i++)
                result[i] = Math.Clamp(samples[i] * gain, -1f, 1f);

            return result;
        }

        #region Silence trimming

        /// <summary>
        /// Strip low-amplitude samples from the leading and trailing ends. Walks from each end
        /// until a sample exceeds the threshold, then keeps `marginSamples` of margin past that
        /// point so plosive onsets and tail consonants aren't clipped. Middle silence (a natural
        /// pause mid-sentence) is preserved.
        ///
        /// If every sample is below threshold, returns an empty array.
        /// </summary>
        private static float[] TrimSilence(float[] samples, float threshold, int marginSamples)
        {
            if (samples.Length == 0) return samples;

            int first = -1;
            for (int i = 0; i < samples.Length; i++) {
                if (MathF.Abs(samples[i]) > threshold) { first = i; break; }
            }
            if (first < 0) return Array.Empty<float>();

            int last = -1;
            for (int i = samples.Length - 1; i >= 0; i--) {
                if (MathF.Abs(samples[i]) > threshold) { last = i; break; }
            }

            int start = Math.Max(0, first - marginSamples);
            int end = Math.Min(samples.Length - 1, last + marginSamples);
            // This only triggers when the loud span is a single sample and there is no margin.
            if (start >= end) return Array.Empty<float>();

            // The end index is inclusive, hence the +1. For example, with first 5000, last 9000
            // and a 3200 margin on 20000 samples, the result is samples 1800 through 12200.
            return samples[start..(end + 1)];
        }

        #endregion

        public void Dispose()
        {
            // The shared HTTP client is not owned by this object.
            GC.SuppressFinalize(this);
        }
    }
}
