using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Concentus.Structs;

namespace Dormetra.Core;

/// <summary>
/// Wraps Opus packets in an Ogg Opus file (RFC 7845): an OpusHead page, an OpusTags page, then
/// audio pages whose granule positions count 48 kHz samples, the last one marked end-of-stream.
/// </summary>
public static class OggOpusWriter
{
    /// <summary>The encoder's look-ahead (6.5 ms) at 48 kHz, which a decoder drops.</summary>
    private const ushort PreSkip = 312;
    private const int MaxPacketsPerPage = 50;
    private const byte FlagBeginOfStream = 0x02;
    private const byte FlagEndOfStream = 0x04;

    private static readonly uint[] CrcTable = BuildCrcTable();

    public static byte[] Write(IReadOnlyList<byte[]> packets, int sampleRate, int channels)
    {
        using var output = new MemoryStream();
        uint serial = (uint)Random.Shared.Next();
        uint sequence = 0;

        var head = new byte[19];
        Encoding.ASCII.GetBytes("OpusHead").CopyTo(head, 0);
        head[8] = 1;                      // version
        head[9] = (byte)channels;
        BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(10), PreSkip);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(12), (uint)sampleRate);
        // Output gain 0 and mapping family 0 (mono or stereo) are already zero.
        WritePage(output, new[] { head }, 0, serial, sequence++, FlagBeginOfStream);

        var vendor = Encoding.ASCII.GetBytes("Dormetra");
        var tags = new byte[8 + 4 + vendor.Length + 4];
        Encoding.ASCII.GetBytes("OpusTags").CopyTo(tags, 0);
        BinaryPrimitives.WriteInt32LittleEndian(tags.AsSpan(8), vendor.Length);
        vendor.CopyTo(tags, 12);
        // The user comment count stays zero.
        WritePage(output, new[] { tags }, 0, serial, sequence++, 0);

        long granule = 0;
        var page = new List<byte[]>();
        int segments = 0;
        for (int i = 0; i < packets.Count; i++)
        {
            var packet = packets[i];
            page.Add(packet);
            segments += packet.Length / 255 + 1;
            granule += OpusPacketInfo.GetNumSamples(packet, 48000);

            bool last = i == packets.Count - 1;
            int nextSegments = last ? 0 : packets[i + 1].Length / 255 + 1;
            if (last || page.Count == MaxPacketsPerPage || segments + nextSegments > 255)
            {
                WritePage(output, page, granule, serial, sequence++, last ? FlagEndOfStream : (byte)0);
                page.Clear();
                segments = 0;
            }
        }
        if (packets.Count == 0)
            WritePage(output, page, 0, serial, sequence, FlagEndOfStream);

        return output.ToArray();
    }

    private static void WritePage(Stream output, IReadOnlyList<byte[]> packets, long granule,
        uint serial, uint sequence, byte flags)
    {
        var lacing = new List<byte>();
        int bodyLength = 0;
        foreach (var packet in packets)
        {
            // A packet is split into 255-byte segments and ended by a segment shorter than 255,
            // which is zero long when the packet length is a multiple of 255.
            for (int left = packet.Length; ; left -= 255)
            {
                if (left < 255) { lacing.Add((byte)left); break; }
                lacing.Add(255);
            }
            bodyLength += packet.Length;
        }

        var page = new byte[27 + lacing.Count + bodyLength];
        Encoding.ASCII.GetBytes("OggS").CopyTo(page, 0);
        page[4] = 0;                      // stream structure version
        page[5] = flags;
        BinaryPrimitives.WriteInt64LittleEndian(page.AsSpan(6), granule);
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(14), serial);
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(18), sequence);
        // Bytes 22-25 hold the CRC, computed below over the page with this field zero.
        page[26] = (byte)lacing.Count;
        lacing.CopyTo(page, 27);
        int position = 27 + lacing.Count;
        foreach (var packet in packets)
        {
            packet.CopyTo(page, position);
            position += packet.Length;
        }

        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(22), Crc(page));
        output.Write(page);
    }

    /// <summary>Ogg's CRC-32: polynomial 0x04C11DB7, initial value 0, no bit reflection.</summary>
    private static uint Crc(byte[] data)
    {
        uint crc = 0;
        foreach (var b in data)
            crc = (crc << 8) ^ CrcTable[((crc >> 24) & 0xFF) ^ b];
        return crc;
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint r = i << 24;
            for (int bit = 0; bit < 8; bit++)
                r = (r & 0x80000000) != 0 ? (r << 1) ^ 0x04C11DB7 : r << 1;
            table[i] = r;
        }
        return table;
    }
}
