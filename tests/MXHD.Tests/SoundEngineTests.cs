/*
 * Tests SoundEngine's emitter pool and the Sound loader, which reads a WAVE_FORMAT_EXTENSIBLE file
 * written to a temporary path.
 */
using System;
using System.IO;
using GalteZo;
using Microsoft.Xna.Framework.Audio;
using Xunit;

namespace MXHD.Tests
{
    public class SoundEngineTests
    {
        [Fact]
        public void EmittersAreReusedAfterEachFrameClears()
        {
            var engine = new SoundEngine();
            AudioEmitter first = engine.Emitters.GetInstance();
            AudioEmitter second = engine.Emitters.GetInstance();
            Assert.NotSame(first, second);

            // Clear returns every emitter to the pool, which hands them back in the same order
            // before creating a new one.
            engine.Emitters.Clear();
            Assert.Same(first, engine.Emitters.GetInstance());
            Assert.Same(second, engine.Emitters.GetInstance());
            Assert.NotSame(second, engine.Emitters.GetInstance());
        }

        [Fact]
        public void ExtensibleWaveFileIsRead()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                // The RIFF size is 4 for "WAVE", plus 8 + 40 for the fmt chunk, plus 8 + 4 for the
                // data chunk, which totals 64.
                writer.Write("RIFF".ToCharArray()); writer.Write(4 + 48 + 12); writer.Write("WAVE".ToCharArray());
                writer.Write("fmt ".ToCharArray()); writer.Write(40);
                // Format tag -2 is 0xFFFE (extensible). The fields are 1 channel, 22050 Hz, 44100
                // bytes per second (22050 × 2), a block align of 2 and 16 bits per sample.
                writer.Write((short)-2); writer.Write((short)1); writer.Write(22050); writer.Write(44100); writer.Write((short)2); writer.Write((short)16);
                // The extension size is 22, followed by 16 valid bits and a channel mask of 4; the
                // 16-byte subformat GUID completes the 22 bytes.
                writer.Write((short)22); writer.Write((short)16); writer.Write(4);
                writer.Write(new Guid("00000001-0000-0010-8000-00aa00389b71").ToByteArray());
                writer.Write("data".ToCharArray()); writer.Write(4); writer.Write(new byte[] { 1, 2, 3, 4 });
            }
            try
            {
                Sound sound = new Sound(path);
                Assert.Equal(1, sound.channels);
                Assert.Equal(22050, sound.sampleRate);
                Assert.Equal(2, sound.fmtBlockAlign);
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, sound.buffer);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
