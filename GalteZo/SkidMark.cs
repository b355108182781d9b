/*
 * Records skid-mark points into a ring buffer of Vector2 entries and copies it into Texture2D
 * objects that are 2048 texels wide and one texel high. AddMark and AddIsolatedMark turn world
 * positions into scaled 2D points, and each point carries a collision flag packed into its X.
 * ParallelDraw uploads the dirty slices of the shared table into the texture set at updateBuffer,
 * then moves on to the next of three sets, so GetInfos returns the set uploaded most recently.
 * Both writing and uploading lock the table.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;


namespace GalteZo
{
    class SkidMark
    {
        /// <summary>
        /// The table has 2 * 2048 = 4096 slots, and slot i lives in texture i / 2048 at column i %
        /// 2048.
        /// </summary>
        internal const int TEXTURESIZE = 2048;
        internal const int NUMTEXTURES = 2;
        internal const int BUFFERSIZE  = NUMTEXTURES * TEXTURESIZE;
        internal const int NUMBUFFERS  =  3;

        private int updateBuffer = 0;
        /// <summary>
        /// The write position is stored per set in positions and read through updateBuffer, so
        /// changing updateBuffer also changes the value this property returns.
        /// </summary>
        private int currentPos {
            set { positions[updateBuffer] = value; }
            get { return           positions[updateBuffer]; }
        }
        /// <summary>
        /// This is the set before updateBuffer, the one filled by the last ParallelDraw; with
        /// updateBuffer 0 it is (0 + 3 - 1) % 3 = 2.
        /// </summary>
        private int drawBuffer {
            get { return (updateBuffer + NUMBUFFERS - 1) % NUMBUFFERS; }
        }
        private int thirdBuffer {
            get { return (updateBuffer + NUMBUFFERS - 2) % NUMBUFFERS; }
        }
        Vector2[] table = new Vector2[BUFFERSIZE];
        /// <summary>
        /// Becomes true after the first upload in ParallelDraw and is never reset.
        /// </summary>
        bool drawReady = false;

        internal struct SkidMarkTexture
        {
            internal Texture2D t;
            internal bool dirty;
        }

        GalteZo    tf;

        internal bool IsRenderEnabled = true;

        internal SkidMark(GalteZo tf)
        {
            this.tf = tf;
            tf.skidMarks.Add(this);

            textures = new SkidMarkTexture[NUMBUFFERS][];
            positions = new int[NUMBUFFERS];

            for(int i = 0; i < NUMBUFFERS; i++)
            {
                textures[i] = new SkidMarkTexture[NUMTEXTURES];
                for (int j = 0; j < NUMTEXTURES; j++)
                {
                    textures[i][j].t = new Texture2D(tf.GraphicsDevice, TEXTURESIZE, 1, false, SurfaceFormat.Vector2);
                    textures[i][j].t.SetData(table, 0, TEXTURESIZE);
                    textures[i][j].dirty = false;
                }
            }
        }
        internal bool Ready
        {
            get { return drawReady; }
        }
        internal SkidMarkTexture[] GetInfos()
        {
            return textures[drawBuffer];
        }

        SkidMarkTexture[][] textures;
        int[] positions;

        /// <summary>
        /// Quantizes X to steps of 1/64 and marks a collision with an extra half step: X = 1.30
        /// gives floor(83.2) = 83, then 83.5 / 64 ≈ 1.3047 when colliding or 83 / 64 ≈ 1.2969 when
        /// not. Scaling by 64, a power of two, lets GetCollision read the half step back exactly.
        /// </summary>
        void SetCollision(ref Vector2 info, bool collision)
        {
            info.X = (float)Math.Floor(info.X * 64);
            if (collision)
            {
                info.X += 0.5f;
            }
            info.X /= 64;
        }
        bool GetCollision(Vector2 info)
        {
            // True only when X * 64 has a fractional part, which SetCollision leaves only as the
            // 0.5 offset.
            return !(info.X * 64 - Math.Floor(info.X * 64) == 0);
        }
        Vector3  last_Mark = new Vector3();
        internal void AddIsolatedMark(Vector3 pos, Vector3 vel, float deltaTime)
        {
            // prevPos is the slot written last; if it still carries the flag, adding it again
            // unflagged closes the open streak before the isolated mark starts.
            int prevPos = (currentPos + BUFFERSIZE - 1) % BUFFERSIZE;
            bool wasColliding = GetCollision(table[prevPos]);
            if (wasColliding)
            {
                AddPoint(table[prevPos], false);
            }

            // Speeds below 1 fall back to the X axis, so the direction is never a near-zero
            // vector.
            if (vel.Length() < 1)
            {
                vel = Vector3.UnitX;
            }
            Vector3 stretchedVel = vel * deltaTime;
            // The span is at least 20 units long: velocity 100 along X with deltaTime 0.016 gives
            // length 1.6, scaled up to (20,0,0), so points land at pos-12 twice, pos-10 flagged,
            // pos+10 flagged and pos+12.
            if (stretchedVel.Length() < 20)
            {
                stretchedVel.Normalize();
                stretchedVel *= 20;
            }

            AddPoint(pos - stretchedVel * 0.6f, false);
            AddPoint(pos - stretchedVel * 0.6f, false);
            AddPoint(pos - stretchedVel * 0.5f, true);

            AddPoint(pos + stretchedVel * 0.5f, true);
            AddPoint(pos + stretchedVel * 0.6f, false);
            
            last_Mark = pos;
        }
        /// <summary>
        /// Nothing is added while neither the last point nor this one collides. A new collision
        /// first adds the unflagged last_Mark as a start point. During a streak each position is
        /// added with its own flag, and an unflagged one ends the streak.
        /// </summary>
        internal void AddMark(Vector3 pos, bool collision)
        {
            int prevPos = (currentPos + BUFFERSIZE - 1) % BUFFERSIZE;
            bool wasColliding = GetCollision(table[prevPos]);

            if (!wasColliding)
            {
                if(collision)
                {
                    AddPoint(last_Mark, false);
                    AddPoint(pos, true);
                }
            }
            else
            {
                if (!collision)
                {
                    AddPoint(pos, false);
                }
                else
                {
                    AddPoint(pos, true);
                }
            }
            last_Mark = pos;
        }
        /// <summary>
        /// Marks the texture holding pos in all three sets, so each set re-uploads that slice when
        /// its turn comes in ParallelDraw.
        /// </summary>
        internal void MarkTextureAsDirty(int pos)
        {
            for (int i = 0; i < NUMBUFFERS; i++)
            {
                textures[i][pos / TEXTURESIZE].dirty = true;
            }
        }
        void AddPoint(Vector3 pos, bool collision)
        {
            // World X and Y are divided by nodeLength, and Z is dropped.
            pos.X /= tf.DirtBike.nodeLength;
            pos.Y /= tf.DirtBike.nodeLength;
            AddPoint(new Vector2(pos.X, pos.Y), collision);
        }

        void AddPoint(Vector2 point, bool collision)
        {
            lock (table)
            {
                table[currentPos] = point;
                SetCollision(ref table[currentPos], collision);
                MarkTextureAsDirty(currentPos);
                currentPos++;
                currentPos %= BUFFERSIZE;

                // When the write crosses into the next texture (slot 2048, or 0 after wrapping),
                // the point is written twice more, unflagged and then with its flag, so that
                // texture begins with its own copy; starting from 2047, writes land on 2047, 2048
                // and 2049 and currentPos becomes 2050.
                if (currentPos % TEXTURESIZE == 0)
                {
                    table[currentPos] = point;
                    SetCollision(ref table[currentPos], false);
                    currentPos++;
                    table[currentPos] = point;
                    SetCollision(ref table[currentPos], collision);
                    currentPos++;
                }

                // The slot after the newest point gets an unflagged copy and the slot after that
                // loses its flag, so old data ahead of the write position is not read as part of a
                // streak; the next AddPoint overwrites these slots.
                table[currentPos    % BUFFERSIZE] = point;
                SetCollision(ref table[currentPos % BUFFERSIZE], false);
                SetCollision(ref table[(currentPos+1)   % BUFFERSIZE], false);
                MarkTextureAsDirty((currentPos + 1) % BUFFERSIZE);
            }
        }

        /// <summary>
        /// Maps a flat index to (column, row) in texture layout: 2050 gives (2, 1).
        /// </summary>
        Vector2 GetPos(int pos)
        {
            return new Vector2(pos % TEXTURESIZE, pos / TEXTURESIZE);
        }

        internal void ParallelDraw()
        {
            if (IsRenderEnabled)
            {
                lock (table)
                {
                    Profiler.Start(0, "Texture Set Data");
                    // Uploads only the current updateBuffer set and clears only that set's flags;
                    // the other sets keep theirs until their turn.
                    int uB = updateBuffer;
                    for (int i = 0; i < NUMTEXTURES; i++)
                    {
                        if (textures[uB][i].dirty)
                        {
                            textures[uB][i].t.SetData(table, i * TEXTURESIZE, TEXTURESIZE);
                            textures[uB][i].dirty = false;
                        }
                    }
                    Profiler.Stop(0, "Texture Set Data");

                    // currentPos is read before updateBuffer changes because its getter indexes by
                    // updateBuffer; writing it back carries the write position into the next set's
                    // slot.
                    int tempPosition = currentPos;

                    int tempBuffer = updateBuffer;
                    tempBuffer++;
                    tempBuffer %= NUMBUFFERS;
                    updateBuffer = tempBuffer;
                    currentPos = tempPosition;

                    drawReady = true;
                }
            }
        }
    }
}
