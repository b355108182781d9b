/*
 * Holds PCM sound data with its sample rate, channel count and block alignment. The values are
 * either passed in, as the content readers do, or parsed from a WAV file. The file constructor
 * reads the RIFF header and fmt chunk, skips chunks until it reaches data, and keeps those bytes.
 * Amplify scales the 16-bit samples in place through ReadSample and WriteSample, which treat each
 * byte pair in host byte order.
 */
using System;
using System.IO;

namespace GalteZo
{
    public class Sound
    {
        public int sampleRate;
        public int channels;
        public int fmtBlockAlign;
        public string name;
        public byte[] buffer;

        /// <summary>
        /// Turns each byte into one char, which is enough to compare four-byte ASCII chunk tags
        /// such as "data".
        /// </summary>
        protected string ReadString(BinaryReader ar, int len)
        {
            byte[] bytes = ar.ReadBytes(len);
            char[] chars = new char[len];

            for (int i = 0; i < len; i++)
            {
                chars[i] = (char)bytes[i];
            }

            return new string(chars);
        }

        public Sound()
        {
        }

        public Sound(int sampleRate, int channels, int fmtBlockAlign, string name, byte[] buffer)
        {
            this.sampleRate = sampleRate;
            this.channels = channels;
            this.fmtBlockAlign = fmtBlockAlign;
            this.name = name;
            this.buffer = buffer;
        }

        /// <summary>
        /// Expects the fmt chunk directly after the WAVE tag. Any chunk between fmt and data is
        /// skipped according to its declared size.
        /// </summary>
        public Sound(string waveFileName)
        {
            name = Path.GetFileNameWithoutExtension(waveFileName);
            using Stream waveData = File.Open(waveFileName, FileMode.Open, FileAccess.Read);
            BinaryReader reader = new BinaryReader(waveData);

            ReadString(reader, 4); // Ignore RIFF
            reader.ReadInt32();  // Ignore Size
            ReadString(reader, 4); // Ignore WAVE
            ReadString(reader, 4); // Ignore fmt

            // A size of 16 is the base PCM fmt layout. A larger value means an extension-size
            // field and that many extra bytes follow.
            int subChunk1Size = reader.ReadInt32();

            reader.ReadInt16(); // Ignore audio format
            channels = reader.ReadInt16();
            sampleRate = reader.ReadInt32();
            reader.ReadInt32(); // Ignore byteRate
            fmtBlockAlign = reader.ReadInt16();
            reader.ReadInt16(); // Ignore bits per sample

            if (subChunk1Size > 16)
            {
                int extraFormatSize = reader.ReadInt16();
                reader.ReadBytes(extraFormatSize);
            }

            string chunkID = ReadString(reader, 4);
            int dataSize = reader.ReadInt32();

            // Skips each non-data chunk whole. For example, a chunk with declared size 26 is
            // passed over with one ReadBytes(26) before the next tag is read.
            while (chunkID != "data")
            {
                reader.ReadBytes(dataSize);

                chunkID = ReadString(reader, 4);
                dataSize = reader.ReadInt32();
            }

            buffer = reader.ReadBytes(dataSize);

            reader.Close();
        }

        /// <summary>
        /// Treats the buffer as 16-bit samples. Each sample is scaled, clamped to the short range
        /// and truncated toward zero. For example, 20000 times 2.0 gives 40000, which is stored as
        /// 32767. A multiplier of exactly 1 skips the pass.
        /// </summary>
        public void Amplify(float multiplier)
        {
            if (multiplier != 1.0f)
            {
                for (int i = 0; i < buffer.Length; i += 2)
                {
                    // Read from the byte array.
                    float val = ReadSample(buffer, i);

                    // Amplify.
                    val *= multiplier;

                    // Check clipping.
                    if (val > short.MaxValue)
                        val = short.MaxValue;

                    if (val < short.MinValue)
                        val = short.MinValue;

                    // Write back to the byte array.
                    WriteSample(buffer, i, (short)val);
                }
            }
        }

        /// <summary>
        /// Combines two bytes in host order. On a little-endian host, bytes 0x34,0x12 give 0x1234.
        /// </summary>
        public static short ReadSample(byte[] buffer, int index)
        {
            short sample = 0;
            if (!BitConverter.IsLittleEndian)
            {
                sample = (short)((buffer[index] << 8) | (buffer[index + 1] & 0xFF));
            }
            else
            {
                sample = (short)((buffer[index] & 0xFF) | (buffer[index + 1] << 8));
            }
            return sample;
        }
        /// <summary>
        /// Splits the sample into two bytes in the same host order ReadSample uses, so a sample
        /// read and then written is unchanged.
        /// </summary>
        public static void WriteSample(byte[] buffer, int index, short sample)
        {
            if (!BitConverter.IsLittleEndian)
            {
                buffer[index] = (byte)(sample >> 8);
                buffer[index + 1] = (byte)(sample & 0xFF);
            }
            else
            {
                buffer[index] = (byte)(sample & 0xFF);
                buffer[index + 1] = (byte)(sample >> 8);
            }
        }
    }
}
