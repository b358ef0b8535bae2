/*
 * Converts float samples in the range -1 to 1 into the forms used for sending and saving: one-byte
 * mu-law codes, base64 little-endian 16-bit PCM and mono 16-bit WAV files, with linear resampling
 * between rates. Encoded payloads are cut into ChunkBytes-sized pieces by Chunk, and a
 * ChunkAssembly collects the pieces by index and joins them back into one payload once every slot
 * is filled.
 */
using System;
using System.IO;
using System.Text;

namespace PlayerMimics
{
    // Conversion and transport helpers for audio clips.
    internal static class AudioCodec
    {
        internal const int NetRate = 16000;
        internal const int ChunkBytes = 4000; // 0.25 s of audio apiece

        /// <summary>
        /// Encodes each sample as one mu-law byte. The clamped sample is scaled to at most 32635,
        /// its sign goes to bit 7, and it is biased by 0x84. The highest set bit becomes a 3-bit
        /// exponent, the four bits below it become the mantissa, and the whole code is inverted.
        /// For 0.0 the biased value is 132, the exponent falls to 0, the mantissa is 0 and the byte
        /// is 0xFF.
        /// </summary>
        internal static byte[] MuLawEncode(float[] samples)
        {
            var output = new byte[samples.Length];
            for (var i = 0; i < samples.Length; i++)
            {
                var sample = (int)(Math.Max(-1f, Math.Min(1f, samples[i])) * 32635);
                var sign = sample < 0 ? 0x80 : 0;
                if (sample < 0) sample = -sample;
                sample += 0x84;
                var exponent = 7;
                // The exponent > 0 test ends the scan for small values that have no bit set at or
                // above bit 7.
                for (var mask = 0x4000; (sample & mask) == 0 && exponent > 0; exponent--, mask >>= 1) { }
                var mantissa = (sample >> (exponent + 3)) & 0x0F;
                output[i] = (byte)~(sign | (exponent << 4) | mantissa);
            }
            return output;
        }

        /// <summary>
        /// Reverses MuLawEncode by rebuilding the magnitude from mantissa and exponent, removing
        /// the 0x84 bias and scaling by 1/32768, so 0xFF decodes back to exactly 0.
        /// </summary>
        internal static float[] MuLawDecode(byte[] bytes)
        {
            var output = new float[bytes.Length];
            for (var i = 0; i < bytes.Length; i++)
            {
                var value = ~bytes[i] & 0xFF;
                var sign = value & 0x80;
                var exponent = (value >> 4) & 0x07;
                var mantissa = value & 0x0F;
                var magnitude = ((mantissa << 3) + 0x84) << exponent;
                magnitude -= 0x84;
                output[i] = (sign != 0 ? -magnitude : magnitude) / 32768f;
            }
            return output;
        }

        /// <summary>
        /// Uses linear interpolation between neighbouring input samples, and the output length is
        /// computed in long to avoid overflow. From 48000 to 16000, 4800 samples become 1600 with
        /// ratio 3, so output[i] is input[3i]. Equal rates or empty input return the same array.
        /// </summary>
        internal static float[] Resample(float[] input, int fromRate, int toRate)
        {
            if (fromRate == toRate || input.Length == 0) return input;
            var length = (int)((long)input.Length * toRate / fromRate);
            var output = new float[length];
            var ratio = (double)fromRate / toRate;
            for (var i = 0; i < length; i++)
            {
                var source = i * ratio;
                var index = (int)source;
                // This clamp keeps the final outputs on the last input sample instead of reading
                // past the end.
                var next = Math.Min(index + 1, input.Length - 1);
                var fraction = (float)(source - index);
                output[i] = input[index] * (1 - fraction) + input[next] * fraction;
            }
            return output;
        }

        internal static string ToPcm16Base64(float[] samples)
        {
            var bytes = new byte[samples.Length * 2];
            for (var i = 0; i < samples.Length; i++)
            {
                var sample = (short)(Math.Max(-1f, Math.Min(1f, samples[i])) * 32767);
                bytes[i * 2] = (byte)(sample & 0xFF);
                bytes[i * 2 + 1] = (byte)((sample >> 8) & 0xFF);
            }
            return Convert.ToBase64String(bytes);
        }

        internal static float[] FromPcm16Base64(string b64)
        {
            var bytes = Convert.FromBase64String(b64);
            // A trailing odd byte is dropped, and dividing by 32768 leaves 32767 just below 1.
            var output = new float[bytes.Length / 2];
            for (var i = 0; i < output.Length; i++)
            {
                var sample = (short)(bytes[i * 2] | (bytes[i * 2 + 1] << 8));
                output[i] = sample / 32768f;
            }
            return output;
        }

        /// <summary>
        /// Writes a 44-byte header for mono 16-bit PCM and then the samples. The RIFF size is 36
        /// plus the data size, and the byte rate and block align follow from two bytes per frame.
        /// </summary>
        internal static void WriteWav(string path, float[] samples, int rate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var writer = new BinaryWriter(File.Create(path));
            var dataSize = samples.Length * 2;
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + dataSize);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            writer.Write((short)1); // PCM
            writer.Write((short)1); // mono
            writer.Write(rate);
            writer.Write(rate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(dataSize);
            foreach (var s in samples) writer.Write((short)(Math.Max(-1f, Math.Min(1f, s)) * 32767));
        }

        // Splits a payload into fixed-size chunks.
        internal static byte[][] Chunk(byte[] data)
        {
            // Ceiling division, kept at one or more so that an empty payload still yields one
            // empty chunk. For example, 9000 bytes give 3 chunks of 4000, 4000 and 1000 bytes.
            var count = Math.Max(1, (data.Length + ChunkBytes - 1) / ChunkBytes);
            var chunks = new byte[count][];
            for (var i = 0; i < count; i++)
            {
                var offset = i * ChunkBytes;
                var size = Math.Min(ChunkBytes, data.Length - offset);
                chunks[i] = new byte[Math.Max(0, size)];
                if (size > 0) Array.Copy(data, offset, chunks[i], 0, size);
            }
            return chunks;
        }
    }

    // One sound that's being rebuilt from the network.
    internal sealed class ChunkAssembly
    {
        /// <summary>
        /// Holds one slot per expected chunk, and a null slot means that chunk hasn't arrived.
        /// </summary>
        private readonly byte[][] parts;
        private int received;
        internal readonly float Started;

        internal ChunkAssembly(int count, float now)
        {
            parts = new byte[count][];
            Started = now;
        }

        // Returns true when the last piece arrives.
        internal bool Add(int index, byte[] data)
        {
            // Rejects out-of-range indices and repeats, so a duplicate chunk never counts twice
            // toward completion.
            if (index < 0 || index >= parts.Length || parts[index] != null) return false;
            parts[index] = data;
            received++;
            return received == parts.Length;
        }

        /// <summary>
        /// Concatenates the parts in index order. Every slot must be filled, which Add signals by
        /// returning true, because a null part fails here.
        /// </summary>
        internal byte[] Join()
        {
            var length = 0;
            foreach (var part in parts) length += part.Length;
            var output = new byte[length];
            var position = 0;
            foreach (var part in parts)
            {
                Array.Copy(part, 0, output, position, part.Length);
                position += part.Length;
            }
            return output;
        }

        internal int Count => parts.Length;
    }
}
