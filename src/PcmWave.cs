/*
 * Parses a RIFF WAVE stream into interleaved float samples in [-1, 1). It accepts only 16-bit PCM
 * with one or two channels. It walks the chunks, reads fmt and data, and throws
 * InvalidDataException on anything malformed.
 */
using System.IO;
using System.Text;

namespace VikingMushrooms.Systems;

internal sealed class PcmWave
{
    internal int Channels;
    internal int SampleRate;
    internal float[] Samples;

    internal static PcmWave Read(Stream stream)
    {
        using var r = new BinaryReader(stream, Encoding.ASCII, true);
        if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException("Missing RIFF");
        // The RIFF size must fit in the stream; a 1000-byte stream allows at most 992.
        uint riff = r.ReadUInt32(); if (riff < 4 || riff > stream.Length - 8 || new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException("Invalid WAVE length/header");
        long end = riff + 8L;
        int channels = 0, rate = 0, bits = 0, format = 0; byte[] data = null;
        while (stream.Position + 8 <= end)
        {
            string id = new string(r.ReadChars(4)); uint size = r.ReadUInt32();
            // Chunks are padded to even length; a chunk that runs past the RIFF end or is over 32
            // MiB is rejected.
            long next = stream.Position + size; if (next + (size & 1) > end || size > 32u * 1024 * 1024) throw new InvalidDataException("Invalid WAV chunk");
            if (id == "fmt ")
            {
                if (size < 16) throw new InvalidDataException("Short fmt chunk");
                format = r.ReadUInt16();
                channels = r.ReadUInt16();
                rate = r.ReadInt32();
                r.ReadUInt32();
                r.ReadUInt16();
                bits = r.ReadUInt16();
            }
            else if (id == "data") data = r.ReadBytes((int)size);
            // Seeking to the chunk end skips unknown chunks and any extra fmt bytes.
            stream.Position = next + (size & 1);
        }
        if (format != 1 || bits != 16 || channels < 1 || channels > 2 || rate < 8000 || rate > 192000 || data == null || data.Length == 0 || data.Length % (2*channels) != 0)
            throw new InvalidDataException("Expected mono/stereo PCM16 WAV");
        var wave = new PcmWave { Channels = channels, SampleRate = rate, Samples = new float[data.Length / 2] };
        // Little-endian byte pairs become a signed short scaled by 1/32768; -32768 gives -1.0.
        for (int i=0;i<wave.Samples.Length;i++) wave.Samples[i] = (short)(data[i*2] | data[i*2+1] << 8) / 32768f;
        return wave;
    }
}
