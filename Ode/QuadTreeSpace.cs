/*
 * Broad-phase collision space that files each geom into a fixed-depth quadtree of blocks over the
 * X and Y extent of geom AABBs, stored in one flat Block array. A geom sits in the smallest block
 * whose bounds fully contain its AABB, in that block's static or dynamic singly linked list,
 * threaded through Geom.next as indices into the inherited geoms list. Add, dirty and Remove queue
 * or unqueue geoms in DirtyList. cleanGeoms runs at the start of Collide and collide2, recomputing
 * queued AABBs and moving geoms between blocks. Per-block subtree counts let the collision walk
 * skip empty quadrants.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode {
    public class QuadTreeSpace : Space {
        private const int SPLITAXIS = 2; //2 = XZ, 3 = XYZ
        private const int SPLITS = 1 << SPLITAXIS;

        /// <summary>
        /// Block 0 is the root, and each inner block's four children sit at consecutive indices
        /// starting at its Children value.
        /// </summary>
        internal Block[] Blocks = null;

        private List<Geom> DirtyList = new List<Geom>();

        /// <summary>
        /// Totals across all blocks, kept by AddObject and DelObject; the collision walk reads the
        /// per-block counters instead.
        /// </summary>
        private int numStatic = 0;
        private int numDynamic = 0;

        public QuadTreeSpace(Space space, Vector2 Center, Vector2 Extents, int Depth)
            : base(space) {
            type=Class.QuadTreeSpace;
            int Nodes = 0;
            // Counts the nodes of a full tree, e.g. Depth 2 gives 1 + 4 + 16 = 21 blocks.
            for(int i = 0;i <= Depth;i++) {
                Nodes += (int)Math.Pow(SPLITS, i);
            }
            Blocks = new Block[Nodes];
            // The root takes index 0, so children are handed out from index 1; Create advances
            // this counter by four for each inner block.
            int CurrentBlock = 1;
            Blocks[0].Create(0, this, Center, Extents, -1, Depth, ref CurrentBlock);
            aabb.Min.X=float.MinValue;
            aabb.Max.X=dInfinity;
            aabb.Min.Y=float.MinValue;
            aabb.Max.Y=dInfinity;
            aabb.Min.Z=float.MinValue;
            aabb.Max.Z=dInfinity;
        }

        new private void Destroy() {
            base.Destroy();
        }

        internal override int Add(Geom g) {
            CheckNotLocked();

            // Marked dirty so cleanGeoms later recomputes the AABB and re-files the geom; the
            // block chosen below uses whatever AABB the geom holds now.
            g.flags |= Geom.Flags.GEOM_AABB_BAD|Geom.Flags.GEOM_DIRTY;

            //add the geom to the list
            g.This=Add2(g);

            lock(DirtyList) {
                // GEOM_DIRTY_ADDED keeps a geom from entering DirtyList twice.
                if((g.flags&Geom.Flags.GEOM_DIRTY_ADDED)==0) {
                    DirtyList.Add(g);
                    g.flags|=Geom.Flags.GEOM_DIRTY_ADDED;
                }
            }

            //add the object to the tome
            g.parent_space=this;
            // The search starts at the root; Traverse in cleanGeoms moves the geom later if its
            // recomputed AABB belongs elsewhere.
            Blocks[Blocks[0].GetBlock(ref g.aabb)].AddObject(g, g.IsStatic);

            g.Moved();

            return g.This;
        }

        internal override void Remove(Geom g) {
            CheckNotLocked();

            //remove it from the tome
            if(g.tome!=-1) {
                // wasStatic, not IsStatic, selects the list, because the geom is in the list
                // chosen when it was filed.
                Blocks[g.tome].DelObject(g, g.wasStatic);
            }

            //remove from the dirty list
            lock(DirtyList) {
                for(int i = 0;i < DirtyList.Count;i++) {
                    if(DirtyList[i]==g) {
                        // List.Remove drops the first match and shifts later items down, so i--
                        // rechecks the slot that was just refilled.
                        DirtyList.Remove(g);
                        g.flags&=~Geom.Flags.GEOM_DIRTY_ADDED;
                        i--;//we removed the item from under ourselves
                    }
                }
            }

            //remove from the list
            Remove2(g);
            // Clears the list link and block index so a later Add starts from an unfiled geom.
            g.next=-1;
            g.tome=-1;
            g.parent_space=null;

            g.Moved();
        }

        internal override void dirty(Geom g) {
            lock(DirtyList) {
                if((g.flags&Geom.Flags.GEOM_DIRTY_ADDED)==0) {
                    DirtyList.Add(g);
                    g.flags|=Geom.Flags.GEOM_DIRTY_ADDED;
                }
            }
        }

        internal void computeAABB() {
        }

        internal override void cleanGeoms() {
            lock_count++;

            lock(DirtyList) {
                int num = DirtyList.Count;
                for(int i = 0;i < num;i++) {
                    Geom g = DirtyList[i];
                    if(g.isEnabled) {
                        // Nested spaces are cleaned before their own AABB is recomputed.
                        if(g.IsSpace) {
                            ((Space)g).cleanGeoms();
                        }
                        g.recomputeAABB();
                        g.flags&=~(Geom.Flags.GEOM_AABB_BAD|Geom.Flags.GEOM_DIRTY);


                        // Filed geoms are re-filed starting from their current block; unfiled
                        // ones, such as geoms taken out while disabled, are placed by a search
                        // from the root.
                        if(g.tome!=-1) {
                            Blocks[g.tome].Traverse(g);
                        }
                        else {
                            int BlockNum = Blocks[0].GetBlock(ref g.aabb);
                            Blocks[BlockNum].AddObject(g, g.IsStatic);
                        }
                    }
                    else {
                        //if it is added to a block we should remove it
                        if(g.tome!=-1) {
                            // Disabled geoms leave the tree, so no collision walk meets them; they
                            // return to a block the next time they are cleaned while enabled.
                            Blocks[g.tome].DelObject(g, g.wasStatic);
                        }
                    }

                    g.flags&=~Geom.Flags.GEOM_DIRTY_ADDED;
                }
                DirtyList.Clear();
            }

            lock_count--;
        }

        public override void Collide(object userData, Action<object, Geom, Geom> callback) {
            lock_count++;

            //clean all the geoms first
            cleanGeoms();

            // The root walk tests every pair that shares a block or lies in a block and one of its
            // descendants.
            Blocks[0].Collide(userData, callback);

            lock_count--;
        }

        protected override void collide2(object userData, Geom g1, Action<object, Geom, Geom> callback) {
            lock_count++;

            //first clean any geoms
            cleanGeoms();

            //then compute the g1's AABB
            g1.recomputeAABB();

            //collide using quadtree
            if(g1.parent_space==this&&g1.tome!=-1) {
                // A filed geom only needs its own block's subtree plus each ancestor's own lists,
                // since geoms in an ancestor's other quadrants lie inside regions outside g1's
                // block.
                int BlockNum = g1.tome;
                Blocks[BlockNum].collideDynamic(g1, Blocks[BlockNum].FirstDynamic, userData, callback);
                Blocks[BlockNum].collideStatic(g1, Blocks[BlockNum].FirstStatic, userData, callback);
                while((BlockNum=Blocks[BlockNum].Parent)!=-1) {
                    Blocks[BlockNum].CollideLocal(g1, userData, callback);
                }
            }
            else {
                // Geoms from outside this space, or not yet filed, are tested from the root, with
                // child quadrants pruned by their X/Y bounds.
                Blocks[0].collideDynamic(g1, Blocks[0].FirstDynamic, userData, callback);
                Blocks[0].collideStatic(g1, Blocks[0].FirstStatic, userData, callback);
            }

            lock_count--;
        }

        internal int Add2(Geom geom) {
            // Reuses the first null slot left by Remove2; the returned index becomes geom.This and
            // is what list links and block heads store.
            int Num = geoms.Count;
            for(int i = 0;i < Num;i++) {
                if(geoms[i]==null) {
                    geoms[i]=geom;
                    return i;
                }
            }
            geoms.Add(geom);
            return geoms.Count-1;
        }
        internal void Remove2(Geom geom) {
            int Num = geoms.Count;
            for(int i = 0;i < Num;i++) {
                if(geoms[i]==geom) {
                    // The slot is nulled rather than removed so indices held in other geoms' next
                    // fields and in block heads stay valid.
                    geoms[i]=null;
                    break;
                }
            }
        }

        public override float PointDepth(ref dVector3 q1) {
            return 0f;
        }

        /// <summary>
        /// Quadtree node stored by value; every call goes through an array element such as
        /// Space.Blocks[i], so field writes land in the array itself.
        /// </summary>
        internal struct Block {
            internal Vector2 Min;
            internal Vector2 Max;
            /// <summary>
            /// Heads of this block's own lists, as indices into Space.geoms; -1 means empty.
            /// </summary>
            internal int FirstStatic;
            internal int FirstDynamic;
            /// <summary>
            /// These counts cover this block and all its descendants, not only its own lists.
            /// </summary>
            internal int numStatic;
            internal int numDynamic;
            internal QuadTreeSpace Space;
            internal int This;
            internal int Parent;
            internal int Children;
            /// <summary>
            /// Example: Center (0,0) and Extents (10,10) give four children with extents (5,5) at
            /// centers (-5,-5), (-5,5), (5,-5), (5,5), stored at Children + i*2 + j.
            /// </summary>
            internal void Create(int This, QuadTreeSpace Space, Vector2 Center, Vector2 Extents, int Parent, int Depth, ref int CurrentBlock) {
                numStatic=0;
                numDynamic=0;
                FirstStatic=-1;
                FirstDynamic=-1;
                Min=Center-Extents;
                Max=Center+Extents;
                this.This=This;
                this.Space=Space;
                this.Parent=Parent;
                if(Depth > 0) {
                    Children=CurrentBlock;
                    CurrentBlock+=SPLITS;
                    Vector2 NewExtents = Extents/2;
                    int Index = 0;
                    for(int i = 0;i < 2;i++) {
                        for(int j = 0;j < 2;j++) {
                            Vector2 NewCenter = Center-Extents+NewExtents;
                            NewCenter.X+=(i*(NewExtents.X*2));
                            NewCenter.Y+=(j*(NewExtents.Y*2));
                            Space.Blocks[Children+Index].Create(Children+Index, Space, NewCenter, NewExtents, This, Depth-1, ref CurrentBlock);
                            Index++;
                        }
                    }
                }
                else {
                    Children=-1;
                }
            }
            internal void Collide(object userData, Action<object, Geom, Geom> callback) {
                int geom1 = FirstDynamic;
                while(geom1 !=-1) {
                    Geom g1 = Space.geoms[geom1];
                    // Starting at g1.next tests each dynamic pair in this list once, then
                    // continues into dynamics of descendant blocks.
                    collideDynamic(g1, g1.next, userData, callback);
                    // Passing -1 skips this block's statics, which the next loop pairs with these
                    // dynamics, and descends only into child static lists.
                    collideStatic(g1, -1, userData, callback);
                    geom1=g1.next;
                }

                int geom1static = FirstStatic;
                geom1=FirstDynamic;
                while(geom1static !=-1) {
                    Geom g1 = Space.geoms[geom1static];
                    // Each static here meets all of this block's dynamics and those below it;
                    // static-static pairs are never tested.
                    collideDynamic(g1, geom1, userData, callback);
                    geom1static=g1.next;
                }

                //then collideChildren
                if(Children!=-1) {
                    for(int i = 0;i < SPLITS;i++) {
                        // The sum is a subtree count, so a child holding at most one geom in total
                        // has no pair left to find.
                        if(Space.Blocks[Children+i].numStatic+Space.Blocks[Children+i].numDynamic > 1) {
                            Space.Blocks[Children+i].Collide(userData, callback);
                        }
                    }
                }
            }
            internal void collideStatic(Geom g1, int ng2, object userData, Action<object, Geom, Geom> callback) {
                // A geom that opts out of the static environment never meets any static geom.
                if(g1.isCollisionWithStaticEnvironmentEnabled==false) return;
                while(ng2 !=-1) {
                    Geom g2 = Space.geoms[ng2];
                    Ode.Space.collideAABBs(g1, g2, userData, callback);
                    ng2=g2.next;
                }

                //continue up the chain
                if(Children!=-1) {
                    for(int i = 0;i < SPLITS;i++) {
                        if(Space.Blocks[Children+i].numStatic!=0) {
                            // When a child's only static geom sits directly in that child, it is
                            // tested without a bounds check; otherwise the child is skipped if
                            // g1's AABB misses its X/Y region.
                            if(Space.Blocks[Children+i].numStatic==1&&Space.Blocks[Children+i].FirstStatic!=-1) {
                                Space.Blocks[Children+i].collideStatic(g1, Space.Blocks[Children+i].FirstStatic, userData, callback);
                            }
                            else {
                                if(g1.aabb.Min.X > Space.Blocks[Children+i].Max.X||
                                    g1.aabb.Max.X < Space.Blocks[Children+i].Min.X||
                                    g1.aabb.Min.Y > Space.Blocks[Children+i].Max.Y||
                                    g1.aabb.Max.Y < Space.Blocks[Children+i].Min.Y) {
                                    continue;
                                }
                                Space.Blocks[Children+i].collideStatic(g1, Space.Blocks[Children+i].FirstStatic, userData, callback);
                            }
                        }
                    }
                }
            }
            internal void collideDynamic(Geom g1, int ng2, object userData, Action<object, Geom, Geom> callback) {
                while(ng2 !=-1) {
                    Geom g2 = Space.geoms[ng2];
                    // A static g1 is paired only with geoms that accept the static environment; a
                    // dynamic g1 is paired with every geom in the list.
                    if(g2.isCollisionWithStaticEnvironmentEnabled||g1.IsStatic==false) {
                        Ode.Space.collideAABBs(g1, g2, userData, callback);
                    }
                    ng2=g2.next;
                }

                //continue up the chain
                if(Children!=-1) {
                    for(int i = 0;i < SPLITS;i++) {
                        if(Space.Blocks[Children+i].numDynamic!=0) {
                            if(Space.Blocks[Children+i].numDynamic==1&&Space.Blocks[Children+i].FirstDynamic!=-1) {
                                Space.Blocks[Children+i].collideDynamic(g1, Space.Blocks[Children+i].FirstDynamic, userData, callback);
                            }
                            else {
                                if(g1.aabb.Min.X > Space.Blocks[Children+i].Max.X||
                                    g1.aabb.Max.X < Space.Blocks[Children+i].Min.X||
                                    g1.aabb.Min.Y > Space.Blocks[Children+i].Max.Y||
                                    g1.aabb.Max.Y < Space.Blocks[Children+i].Min.Y) {
                                    continue;
                                }
                                Space.Blocks[Children+i].collideDynamic(g1, Space.Blocks[Children+i].FirstDynamic, userData, callback);
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// Tests only this block's own lists, without children; collide2 uses it for ancestor
            /// blocks.
            /// </summary>
            internal void CollideLocal(Geom g1, object userData, Action<object, Geom, Geom> callback) {
                int ng2 = FirstDynamic;
                while(ng2 !=-1) {
                    Geom g2 = Space.geoms[ng2];
                    Ode.Space.collideAABBs(g1, g2, userData, callback);
                    ng2=g2.next;
                }
                ng2=FirstStatic;
                while(ng2 !=-1) {
                    Geom g2 = Space.geoms[ng2];
                    Ode.Space.collideAABBs(g1, g2, userData, callback);
                    ng2=g2.next;
                }
            }

            internal void AddObject(Geom geom, bool IsStatic) {
                int BlockNum = This;
                if(IsStatic) {
                    // The geom is pushed at the list head, then counts rise on this block and
                    // every ancestor up to the root.
                    geom.next=FirstStatic;
                    FirstStatic=geom.This;
                    Space.numStatic++;//for debugging
                    do {
                        Space.Blocks[BlockNum].numStatic++;
                    }
                    while((BlockNum = Space.Blocks[BlockNum].Parent) !=-1);
                }
                else {
                    geom.next=FirstDynamic;
                    FirstDynamic=geom.This;
                    Space.numDynamic++;//for debugging
                    do {
                        Space.Blocks[BlockNum].numDynamic++;
                    }
                    while((BlockNum = Space.Blocks[BlockNum].Parent) !=-1);
                }
                geom.tome=This;
                // Records which list holds the geom, since IsStatic can change before the geom is
                // moved or removed.
                geom.wasStatic=IsStatic;
            }
            internal void DelObject(Geom geom, bool wasStatic) {
                int CurrentID;
                int BlockNum = This;
                if(wasStatic) {
                    CurrentID=FirstStatic;
                    Space.numStatic--;//for debugging
                    // Counts fall along the parent chain first; the geom is then unlinked by a
                    // linear walk of the list.
                    do {
                        Space.Blocks[BlockNum].numStatic--;
                    }
                    while((BlockNum = Space.Blocks[BlockNum].Parent) !=-1);
                }
                else {
                    CurrentID=FirstDynamic;
                    Space.numDynamic--;//for debugging
                    do {
                        Space.Blocks[BlockNum].numDynamic--;
                    }
                    while((BlockNum = Space.Blocks[BlockNum].Parent) !=-1);
                }

                int PrevID = -1;
                while(CurrentID !=-1) {
                    Geom g = Space.geoms[CurrentID];
                    if(g==geom) {
                        // Removing the head rewrites the block's head index; otherwise the
                        // previous geom's next skips over it.
                        if(PrevID==-1) {
                            if(wasStatic) {
                                FirstStatic=g.next;
                            }
                            else {
                                FirstDynamic=g.next;
                            }
                        }
                        else {
                            Space.geoms[PrevID].next=g.next;
                        }
                        break;
                    }
                    PrevID=CurrentID;
                    CurrentID=g.next;
                }
                geom.tome=-1;
            }
            internal void Traverse(Geom geom) {
                int BlockNum = GetBlock(ref geom.aabb);
                bool IsStatic = geom.IsStatic;
                // Moves the geom when its AABB now belongs to another block or it switched between
                // static and dynamic.
                if(BlockNum!=This||IsStatic !=geom.wasStatic) {
                    //remove from this block
                    DelObject(geom, geom.wasStatic);
                    //add to new block
                    Space.Blocks[BlockNum].AddObject(geom, IsStatic);
                }
            }
            /// <summary>
            /// Inclusive on both ends and using only X and Y of the AABB, so a box touching a
            /// boundary still counts as inside.
            /// </summary>
            internal bool Contains(ref Geom.SFAABB AABB) {
                return AABB.Min.X >= Min.X&&AABB.Max.X <= Max.X&&
                AABB.Min.Y >= Min.Y&&AABB.Max.Y <= Max.Y;
            }
            /// <summary>
            /// Climbs parents until a block contains the box, then descends from there; a box that
            /// even the root does not contain stays at the root.
            /// </summary>
            internal int GetBlock(ref Geom.SFAABB AABB) {
                if(Contains(ref AABB)) {
                    return GetBlockChild(ref AABB);
                }
                if(Parent!=-1) {
                    return Space.Blocks[Parent].GetBlock(ref AABB);
                }
                else {
                    return This;
                }
            }
            /// <summary>
            /// Takes the first child that fully contains the box; a box crossing a split line stays
            /// at the current block.
            /// </summary>
            internal int GetBlockChild(ref Geom.SFAABB AABB) {
                if(Children!=-1) {
                    for(int i = 0;i < SPLITS;i++) {
                        if(Space.Blocks[Children+i].Contains(ref AABB)) {
                            return Space.Blocks[Children+i].GetBlockChild(ref AABB);
                        }
                    }
                }
                return This;
            }
        }
    }
}
