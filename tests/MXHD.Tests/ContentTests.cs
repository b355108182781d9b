// The generated placeholder content loads through the game's ContentManager2 under the names the code spells, with the skeletons the race needs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GalteZo;
using GalteZo.SkinnedModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Xunit;

namespace MXHD.Tests
{
    public class ContentTests
    {
        [Fact]
        public void PlaceholdersLoadWithTheFramesTheRaceLooksUp()
        {
            // RunWithContent generates the placeholder content into a fresh temporary folder,
            // makes a device on the graphics thread, hands over the game and that folder as root,
            // and deletes the folder afterwards, even if an assertion fails.
            GraphicsThread.RunWithContent((game, root) =>
            {
                ContentManager2 content = new ContentManager2(game.Services) { RootDirectory = root };
                // Preload is called until it returns false, so everything it prepares is done
                // before the first Load below.
                while (content.Preload())
                {
                }

                Assert.Equal(270, content.Load<Texture2D>("Textures/Interface/Locked").Width);
                BitmapFont font = content.Load<BitmapFont>("Fonts/GunPlay22");
                // The font must carry 256 entries in characters, and the glyph for 'A' must have a
                // width and a right edge that lies inside the font's texture.
                Assert.Equal(256, font.characters.Count);
                Assert.True(font['A'].Width > 0 && font.texture.Width >= font['A'].Right);
                Assert.Equal(TimeSpan.FromMilliseconds(100), content.Load<SoundEffect>("Sound/Voice/Argh ! A").Duration);
                // This name uses a backslash where the others use forward slashes, so both
                // spellings have to resolve as the game writes them.
                Sound engine = content.Load<Sound>("Sound\\LowRev4");
                // The buffer is checked to be non-empty and of even length, along with the mono
                // 22050 Hz format.
                Assert.True(engine.sampleRate == 22050 && engine.channels == 1 && engine.buffer.Length > 0 && engine.buffer.Length % 2 == 0);
                Assert.NotNull(content.Load<Song>("Sound/Music/Dirty lifestyle"));
                Assert.NotNull(content.Load<Effect>("DirtBike"));

                Model bikeModel = content.Load<Model>("Models/BikesAndBikers/B_Red");
                Assert.IsType<int>(bikeModel.Meshes[0].Tag);
                // the parts' materials carry a texture: without one the placeholder shader draws them black
                Assert.NotNull(bikeModel.Meshes[0].MeshParts[0].Effect.Parameters["Texture"].GetValueTexture2D());
                ModelInfo bike = (ModelInfo)bikeModel.Tag, rider = (ModelInfo)content.Load<Model>("Models/BikesAndBikers/C_Orange_Bot").Tag;
                // xUnit's Subset takes the superset first, so the model may have more bones than
                // these, but every listed name must be among its bones.
                Assert.Subset(new HashSet<string>(bike.boneMap.Keys), new HashSet<string> { "Corps_moto", "FourcheAr", "AmortisseursAv", "Rear", "GuidonFourche",
                    "Poign_eG", "Poign_eD", "RoueAv", "RoueAr", "Dummy_Moto" });
                Assert.Subset(new HashSet<string>(rider.boneMap.Keys), new HashSet<string> { "Abdomen", "Torse", "Cou", "Tete", "EpauleG", "EpauleD", "BrasG",
                    "BrasD", "AvBrasG", "AvBrasD", "DoigtG", "DoigtD", "Bassin", "CuisseG", "CuisseD", "TibiaG", "TibiaD", "TalonG", "TalonD", "PiedG", "PiedD", "Dummy_Motard" });
                // Every centerLength entry of every frame, on both models, needs a positive length
                // on all three axes.
                Assert.All(bike.frameInfo.Concat(rider.frameInfo), f => Assert.True(f.centerLength.All(c => c.lengths.X > 0 && c.lengths.Y > 0 && c.lengths.Z > 0)));
                // the rider holds the grips; the wheels stand on the ground
                Assert.True(Vector3.Distance(bike.absoluteTransform[bike.boneMap["Poign_eD"]].Translation, rider.absoluteTransform[rider.boneMap["DoigtD"]].Translation) < 5);
                // The rear wheel bone stands at exactly half the Z length of its third
                // centerLength entry, so the wheel's bottom touches z = 0.
                Assert.Equal(bike.absoluteTransform[bike.boneMap["RoueAr"]].Translation.Z, bike.frameInfo[bike.boneMap["RoueAr"]].centerLength[2].lengths.Z / 2);

                // the game's own animation set-up keeps the rider upright in every pose
                Mesh man = (Mesh)RuntimeHelpers.GetUninitializedObject(typeof(Mesh));
                // GetUninitializedObject skipped the constructor, so each field the animation code
                // reads is set by hand: the model info, the bind pose, and two states whose world
                // transforms are sized to the skeleton.
                man.modelInfo = rider;
                man.boneTransforms = rider.bindPose.ToArray();
                man.states = new Mesh.State[2];
                for (int s = 0; s < 2; s++)
                    man.states[s].worldTransforms = new Matrix[rider.bindPose.Count];
                man.animations = new Dictionary<int, Animation>();
                man.AddAnimation((Animation)content.Load<Model>("Models/Animations/pose0").Tag, 0);
                // The bind pose is taken from the animation stored in slot 0.
                man.SetBindPose(0, 0);
                Animation barhop = (Animation)content.Load<Model>("Models/Animations/barhop").Tag;
                man.AddAnimation(barhop, 6);
                Assert.True(barhop.poses.Count >= 2 && barhop.poses[0][0].time == TimeSpan.Zero);
                // This is the head's bind position relative to Dummy_Motard, which each pose must
                // reproduce.
                Vector3 head = (rider.absoluteTransform[rider.boneMap["Tete"]] * Matrix.Invert(rider.absoluteTransform[rider.boneMap["Dummy_Motard"]])).Translation;
                foreach (Keyframe[] pose in man.GetAnimation(0).poses.Concat(barhop.poses))
                {
                    Matrix world = Matrix.Identity;
                    // The walk climbs skeletonHierarchy from Tete, multiplying each bone's local
                    // keyframe transform child-first. This is the XNA row-vector order, so the
                    // product is the head's transform in Dummy_Motard's space. Dummy_Motard must
                    // be an ancestor of Tete for the walk to end.
                    for (int i = rider.boneMap["Tete"]; i != rider.boneMap["Dummy_Motard"]; i = rider.skeletonHierarchy[i])
                        world *= pose[i].transform;
                    Assert.True(Vector3.Distance(head, world.Translation) < 1, "head at " + world.Translation);
                }
            });
        }
    }
}
