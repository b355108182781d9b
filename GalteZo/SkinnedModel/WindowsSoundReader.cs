/*
 * Reads a Sound as sample rate, channel count, block alignment, name and sample bytes, and passes
 * the bytes through Convert before building the Sound. The base Convert leaves the bytes
 * unchanged. The XBOX360 subclass swaps each byte pair in place, reversing the byte order of
 * 16-bit samples.
 */
using System;
using Microsoft.Xna.Framework.Content;

namespace GalteZo.SkinnedModel
{
    public class WindowsSoundReader : ContentTypeReader<Sound>
    {
        protected override Sound Read(ContentReader input, Sound existingInstance)
        {
            int sampleRate = input.ReadObject<int>();
            int channels = input.ReadObject<int>();
            int fmtBlockAlign = input.ReadObject<int>();
            string name = input.ReadObject<string>();
            byte[] buffer = input.ReadObject<byte[]>();

            Convert(buffer);

            return new Sound(
                sampleRate,
                channels,
                fmtBlockAlign,
                name,
                buffer);
        }

        /// <summary>
        /// The hook runs on the byte array that the Sound will keep, so changes made here persist.
        /// </summary>
        protected virtual void Convert(byte[] buffer)
        {
        }
    }

    public class XBOX360SoundReader : WindowsSoundReader
    {
        protected override void Convert(byte[] buffer)
        {
            int len = buffer.Length;
            // Swaps each pair in place. For example, bytes 0x34,0x12 become 0x12,0x34.
            for (int i = 0; i < len; i += 2)
            {
                byte temp = buffer[i];
                buffer[i] = buffer[i + 1];
                buffer[i + 1] = temp;
            }
        }
    }
}
