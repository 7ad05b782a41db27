using System;
using System.Collections.Generic;
using Concentus;
using Concentus.Enums;

namespace Dormetra.Core;

/// <summary>
/// Encodes mono float samples into Opus packets of 20 ms frames with the Concentus codec.
/// </summary>
public static class OpusEncoder
{
    private const int FrameMs = 20;
    /// <summary>The largest packet the Opus spec allows for one frame.</summary>
    private const int MaxPacketBytes = 1275;

    /// <summary>
    /// <paramref name="sampleRate"/> must be one Opus accepts (8, 12, 16, 24 or 48 kHz). The last
    /// frame is padded with silence.
    /// </summary>
    public static List<byte[]> Encode(float[] samples, int sampleRate)
    {
        var encoder = OpusCodecFactory.CreateEncoder(sampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        int frameSize = sampleRate * FrameMs / 1000;
        var frame = new float[frameSize];
        var buffer = new byte[MaxPacketBytes];
        var packets = new List<byte[]>();

        for (int offset = 0; offset < samples.Length; offset += frameSize)
        {
            int count = Math.Min(frameSize, samples.Length - offset);
            Array.Copy(samples, offset, frame, 0, count);
            Array.Clear(frame, count, frameSize - count);
            int length = encoder.Encode(frame, frameSize, buffer, buffer.Length);
            packets.Add(buffer[..length]);
        }
        return packets;
    }
}
