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

            engine.Emitters.Clear();
            Assert.Same(first, engine.Emitters.GetInstance());
            Assert.Same(second, engine.Emitters.GetInstance());
            Assert.NotSame(second, engine.Emitters.GetInstance());
        }
    }
}
