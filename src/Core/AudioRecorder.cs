using System;
using System.Threading;
using NAudio.Wave;

namespace Dormetra.Core
{
    /// <summary>
    /// Records audio at 16kHz mono into a bounded ring buffer and hands the captured clip
    /// back at stop.
    /// <para><b>Threading contract:</b> <see cref="OnDataAvailable"/> runs on an
    /// arbitrary NAudio thread and parses LE int16 bytes into the ring. <see cref="StopRecording"/>
    /// stops the recorder, sets <see cref="_isCapturing"/> = false, and extracts the samples under
    /// <see cref="_samplesLock"/>.</para>
    /// </summary>
    public sealed class AudioRecorder : IDisposable
    {
        private WaveInEvent? _waveIn;
        /// <summary>
        /// 960000 samples is 60 s at 16 kHz. Longer recordings keep only the most recent 60 s,
        /// because the ring overwrites its oldest samples.
        /// </summary>
        private readonly AudioRingBuffer _ringBuffer = new(960000); // 60 s at 16 kHz
        private readonly object _samplesLock = new();
        /// <summary>
        /// Read by the device-watch timer thread without taking the lock, hence volatile.
        /// </summary>
        private volatile bool _isRecording;
        /// <summary>
        /// Written and read only under _samplesLock, which is why it needs no volatile.
        /// </summary>
        private bool _isCapturing;
        private volatile float _currentLevel;
        private int _deviceCountAtStart;
        private System.Timers.Timer? _deviceWatchTimer;
        /// <summary>
        /// 0 means the interruption event has not fired this session and 1 means it has, switched
        /// atomically so it fires at most once.
        /// </summary>
        private int _interruptedFlag;

        /// <summary>
        /// Fires once when an active recording is interrupted because an audio input device
        /// was removed (e.g. the user unplugs a USB microphone).
        /// </summary>
        public event Action? OnAudioInterrupted;

        public bool IsRecording => _isRecording;
        public float CurrentLevel => _currentLevel;
        public event Action<string>? OnError;

        /// <summary> True when at least one microphone is available. </summary>
        public bool IsMicrophoneAvailable => WaveInEvent.DeviceCount > 0;

        public void StartRecording()
        {
            // A second start while recording is ignored, so it cannot create a second device or
            // timer.
            if (_isRecording) return;

            // Reset the interrupt-fire guard from the previous session so each fresh
            // recording gets one shot at firing the OnAudioInterrupted event.
            Interlocked.Exchange(ref _interruptedFlag, 0);

            // Reset the buffer so each recording starts clean.
            lock (_samplesLock)
            {
                _ringBuffer.Reset();
            }

            // This format must match the 16 kHz assumed by every sample-count constant here and in
            // the transcriber.
            _waveIn = new WaveInEvent
            {
                WaveFormat = new WaveFormat(16000, 16, 1), // 16kHz, 16-bit, mono
                BufferMilliseconds = 50
            };

            _waveIn.DataAvailable += OnDataAvailable;
            // An empty handler; all teardown happens in StopRecording.
            _waveIn.RecordingStopped += (_, _) => { /* handled on stop */ };

            try
            {
                // Set _isCapturing BEFORE StartRecording so the first DataAvailable callback
                // passes the gate inside OnDataAvailable.
                _isCapturing = true;
                // This is set before the device starts, so if StartRecording throws, the
                // StopRecording in the catch below still cleans up.
                _isRecording = true;
                _waveIn.StartRecording();
                // The baseline is taken after capture starts. Any device count below it is treated
                // as an unplug, but a device added later raises the baseline for nothing, so
                // unplugging that one device goes unnoticed.
                _deviceCountAtStart = WaveInEvent.DeviceCount;

                // Polls every 500 ms, so an unplug is reported up to about half a second late.
                _deviceWatchTimer = new System.Timers.Timer(500);
                _deviceWatchTimer.Elapsed += (_, _) =>
                {
                    // Capture the local reference so StopRecording() nulling the field can't
                    // race us into a NRE - timer callbacks run on a thread-pool thread
                    // independent of the UI thread doing the Stop.
                    var timer = _deviceWatchTimer;
                    if (!_isRecording) return;
                    if (WaveInEvent.DeviceCount < _deviceCountAtStart)
                    {
                        timer?.Stop();
                        // Single-shot latch so subscribers don't see duplicate events.
                        // Cleared by StartRecording for the next session.
                        if (Interlocked.CompareExchange(ref _interruptedFlag, 1, 0) == 0)
                            OnAudioInterrupted?.Invoke();
                    }
                };
                _deviceWatchTimer.Start();
            }
            catch (Exception ex)
            {
                StopRecording();
                OnError?.Invoke($"Failed to start recording: {ex.Message}");
            }
        }

        public float[]? StopRecording()
        {
            // Returns null when not recording, the same result as a clip that is too short.
            if (!_isRecording) return null;

            // Stop feeding samples. The _samplesLock also waits for an in-flight
            // OnDataAvailable append, so the ring is consistent when we extract.
            lock (_samplesLock) { _isCapturing = false; }
            // This is cleared before the device is stopped, so a timer tick that is already
            // running bails out instead of reporting the stop as an interruption.
            _isRecording = false;
            _deviceWatchTimer?.Stop();
            _deviceWatchTimer?.Dispose();
            _deviceWatchTimer = null;
            // Stopping the device can deliver one more buffer. The _isCapturing gate drops it.
            _waveIn?.StopRecording();
            _waveIn?.Dispose();
            _waveIn = null;

            lock (_samplesLock)
            {
                // Clips shorter than 100 ms at 16 kHz are discarded as noise.
                if (_ringBuffer.Count < 1600)
                {
                    _ringBuffer.Reset();
                    return null;
                }
                // The buffer is reset after copying, so its storage is reused by the next session
                // without holding this clip.
                var trimmed = _ringBuffer.ExtractSamples();
                _ringBuffer.Reset();
                return trimmed;
            }
        }

        private void OnDataAvailable(object? sender, WaveInEventArgs e)
        {
            // Accumulate the sum of squares while appending, then publish the RMS level
            // after releasing the lock.
            float sumSq = 0;
            // An odd trailing byte is ignored, since the loop only reads whole 16-bit pairs.
            int sampleCount = e.BytesRecorded / 2; // 16-bit = 2 bytes per sample
            lock (_samplesLock)
            {
                // StopRecording may already have flipped _isCapturing; NAudio can deliver
                // one more callback after capture stops.
                if (!_isCapturing)
                    return;

                for (int i = 0; i < e.BytesRecorded; i += 2)
                {
                    // Dividing by 32768 maps int16 to [-1, 1). For example, -32768 gives -1.0 and
                    // 16384 gives 0.5.
                    float sample = BitConverter.ToInt16(e.Buffer, i) / 32768f;
                    _ringBuffer.Append(sample);
                    sumSq += sample * sample;
                }
            }

            // The level covers only the latest 50 ms buffer, not the whole clip. For example, a
            // buffer of constant 0.5 gives 0.5.
            _currentLevel = sampleCount > 0 ? MathF.Sqrt(sumSq / sampleCount) : 0;
        }

        public void Dispose()
        {
            _deviceWatchTimer?.Stop();
            _deviceWatchTimer?.Dispose();
            // This does not stop the device first, unlike StopRecording.
            _waveIn?.Dispose();
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Fixed-capacity ring of float samples for the recorder. Once full, new samples
    /// overwrite the oldest ones.
    ///
    /// Threading: this type is <b>not</b> thread-safe. The caller (AudioRecorder) is
    /// responsible for holding the recorder's <c>_samplesLock</c> around Append, Reset,
    /// and ExtractSamples calls.
    /// </summary>
    internal sealed class AudioRingBuffer
    {
        /// <summary>
        /// Sample storage, allocated once and reused across Reset cycles.
        /// </summary>
        private readonly float[] _storage;

        /// <summary> Number of samples the ring can hold. </summary>
        internal int Capacity { get; }

        /// <summary>Amplitude floor below which a sample is treated as silence.</summary>
        internal const float SilenceThreshold = 0.002f;

        /// <summary> Total number of samples appended since the last Reset. Once it exceeds
        /// capacity the ring has wrapped. </summary>
        internal int WriteIndex { get; private set; }

        /// <summary>Number of retained samples (0 ≤ Count ≤ Capacity).</summary>
        internal int Count { get; private set; }

        /// <summary>Absolute index of the first sample above SilenceThreshold (-1 when all silence).</summary>
        internal int FirstLoudIndex { get; private set; } = -1;

        /// <summary>Absolute index of the last sample above SilenceThreshold (-1 when all silence).</summary>
        internal int LastLoudIndex { get; private set; } = -1;

        /// <summary>Create a ring with a buffer of <paramref name="capacity"/> samples.</summary>
        internal AudioRingBuffer(int capacity)
        {
            Capacity = capacity;
            _storage = new float[capacity];
        }

        internal void Reset()
        {
            WriteIndex = 0;
            Count = 0;
            FirstLoudIndex = -1;
            LastLoudIndex = -1;
            // Note: _storage is NOT zeroed on Reset. Samples beyond Count are never read --
            // all reads via Rms / ExtractSamples are bounded by Count, which
            // is always 0 post-Reset.
        }

        /// <summary>
        /// Append one already-normalized sample (caller converted int16LE → float32) and
        /// update the first/last loud indices.
        /// </summary>
        internal void Append(float sample)
        {
            // The modulo wraps the slot. With Capacity 4, the fifth sample goes to slot 0.
            _storage[WriteIndex % Capacity] = sample;
            WriteIndex++;
            if (Count < Capacity)
                Count++;

            if (MathF.Abs(sample) > SilenceThreshold)
            {
                // The absolute index keeps growing past Capacity. Once the ring wraps, these
                // indices can point at samples already overwritten.
                int absIndex = WriteIndex - 1;
                if (FirstLoudIndex < 0)
                    FirstLoudIndex = absIndex;
                LastLoudIndex = absIndex;
            }
        }

        /// <summary>
        /// RMS level of the retained clip (0 when empty), computed on demand.
        /// </summary>
        internal float Rms
        {
            get
            {
                if (Count == 0) return 0f;
                double sumSq = 0;
                // When not wrapped, retained samples start at slot 0; once wrapped they start
                // at the write slot (the ring's current oldest sample).
                int first = WriteIndex <= Capacity ? 0 : (WriteIndex % Capacity);
                for (int k = 0; k < Count; k++)
                {
                    int slot = (first + k) % Capacity;
                    double s = _storage[slot];
                    sumSq += s * s;
                }
                return (float)Math.Sqrt(sumSq / Count);
            }
        }

        /// <summary>
        /// Returns a float[] of the retained audio in chronological order.
        /// When not wrapped, samples are contiguous at <c>[0..Count)</c>.
        /// When wrapped (WriteIndex &gt; Capacity), retained samples start at the current
        /// write slot and wrap around — copied in two spans.
        /// </summary>
        internal float[] ExtractSamples()
        {
            if (Count == 0) return Array.Empty<float>();
            var result = new float[Count];
            if (WriteIndex <= Capacity)
            {
                Array.Copy(_storage, 0, result, 0, Count);
            }
            else
            {
                int first = WriteIndex % Capacity;
                // With Capacity 4 and WriteIndex 6, first is 2: slots 2 and 3 are copied, then
                // slots 0 and 1.
                int tailLen = Capacity - first;
                Array.Copy(_storage, first, result, 0, tailLen);
                Array.Copy(_storage, 0, result, tailLen, first);
            }
            return result;
        }

        /// <summary>Retained duration in seconds at <paramref name="sampleRate"/>.</summary>
        internal double Duration(double sampleRate) => Count / sampleRate;

        /// <summary>True when no appended sample exceeded <see cref="SilenceThreshold"/>.</summary>
        internal bool IsAllSilence => FirstLoudIndex < 0;

        /// <summary>
        /// In-memory footprint of the float32 sample ring, in bytes.
        /// </summary>
        internal int MemoryFootprint => Capacity * sizeof(float);
    }
}
