/*
 * Represents one editable track control point: a waypoint plus the list of road segments that
 * belong to it. Setting Transform, Width, Smooth or Banking writes the waypoint and pushes the
 * value into segments, discarding their cached tri meshes. In the track editor it also moves the
 * display boxes and the selection geometry and flags db for a collision rebuild. The segment
 * methods add, delete, split and merge segments according to each segment's selected flag, and a
 * clamping indexer guards most lookups.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GalteZo
{
    using System.Collections.Generic;
    using global::GalteZo.SkinnedModel;

    public class Handle : Movable
    {
        internal GalteZo tf;
        internal RaceScene rc;
        internal DirtBike db;
        public float pitch = 0;
        internal DS.Box shape;
        internal DS.Box selectionShape;
        internal Ode.Box selectionGeom;
        public WayPoint wayPoint = new WayPoint();
        /// <summary>
        /// FirstWayPoint reads segments[0], so the list needs at least one entry first; the first
        /// constructor leaves it empty, while the copy constructor adds one.
        /// </summary>
        internal List<DirtBike.Segment> segments = new List<DirtBike.Segment>();

        public Handle(GalteZo tf, RaceScene rc, DirtBike db)
        {
            this.db = db;
            this.tf = tf;
            this.rc = rc;
            // Editor-only visuals: a 2000 by 200 by 1000 box, a red selection box 10% larger, and
            // a selection geom whose Data points back to this handle so a hit can be mapped to it.
            if (tf.RunningInTrackEditor)
            {
                shape = new DS.Box(tf.GraphicsDevice, tf.basicEffect, new Vector3(2000, 200, 1000));
                shape.color = Color.White.ToVector3();
                shape.emissiveColor = Vector3.Zero;
                selectionShape = new DS.Box(tf.GraphicsDevice, tf.basicEffect, shape.len * 1.1f);
                selectionShape.color = Vector3.Zero;
                selectionShape.emissiveColor = Color.Red.ToVector3();
                selectionGeom = rc.CreateSelectionGeom(shape.len);
                selectionGeom.Data = this;
            }
        }

        public Handle(Handle otherHandle)
        {
            tf = otherHandle.tf;
            rc = otherHandle.rc;
            db = otherHandle.db;
            if (tf.RunningInTrackEditor)
            {
                shape = new DS.Box(tf.GraphicsDevice, tf.basicEffect, otherHandle.shape.len);
                shape.color = Color.White.ToVector3();
                shape.emissiveColor = Vector3.Zero;
                selectionShape = new DS.Box(tf.GraphicsDevice, tf.basicEffect, shape.len * 1.1f);
                selectionShape.color = Vector3.Zero;
                selectionShape.emissiveColor = Color.Red.ToVector3();
                selectionGeom = rc.CreateSelectionGeom(shape.len);
                selectionGeom.Data = this;
            }
            wayPoint = otherHandle.wayPoint;
            // The new segment is added before Width, Smooth and Banking are assigned, so those
            // setters push the copied values into it, mark it selected and discard its tri mesh.
            segments.Add(new DirtBike.Segment(this));
            pitch = otherHandle.pitch;
            Width = otherHandle.Width;
            Smooth = otherHandle.Smooth;
            Banking = otherHandle.Banking;
        }

        public WayPoint FirstWayPoint
        {
            get
            {
                // Syncs the first segment's transform to this handle before taking its waypoint,
                // then copies chronoLine and height from the handle's own waypoint onto the
                // result.
                DirtBike.Segment fs = segments[0];
                fs.transform = Transform;
                WayPoint fwp = fs.wayPoint;
                fwp.chronoLine = wayPoint.chronoLine;
                fwp.height = wayPoint.height;
                return fwp;
            }
        }

        /// <summary>
        /// Same as Dir, but uses the other waypoint's direction and right axis together with this
        /// handle's pitch.
        /// </summary>
        public Vector3 DirUsingOtherWayPoint(WayPoint otherWayPoint)
        {
            Vector3 dir = otherWayPoint.Dir;
            dir.Z = 0;
            dir.Normalize();
            return Vector3.TransformNormal(dir, Matrix.CreateFromAxisAngle(otherWayPoint.Right, pitch * (float)System.Math.PI / 180));
        }

        /// <summary>
        /// Drops the vertical part of the waypoint direction, normalises it, then tilts it about
        /// the waypoint's right axis by pitch degrees; a pitch of 90 turns it by pi/2.
        /// </summary>
        public Vector3 Dir
        {
            get
            {
                Vector3 dir = wayPoint.Dir;
                dir.Z = 0;
                dir.Normalize();
                return Vector3.TransformNormal(dir, Matrix.CreateFromAxisAngle(wayPoint.Right, pitch * (float)System.Math.PI / 180));
            }
        }

        public override bool Selected
        {
            set
            {
                selected = value;
                // Selecting the handle selects every segment, but deselecting leaves the segment
                // flags untouched.
                if (selected)
                    for (int i = 0; i < segments.Count; i++)
                        segments[i].selected = selected;
            }
            get
            {
                return selected;
            }
        }

        public override Matrix Transform
        {
            set
            {
                // The stored transform is lifted 5 units in Z, and the getter returns the lifted
                // value. Setting Z to 100 reads back 105, and assigning Transform to itself raises
                // it again.
                Vector3 t0 = value.Translation;
                t0.Z += 5;
                value.Translation = t0;
                wayPoint.transform = value;
                if (tf.RunningInTrackEditor)
                {
                    shape.transform = value;
                    selectionShape.transform = value;
                    selectionGeom.Transform = value;
                    db.rebuildCollision = true;
                }
            }
            get
            {
                return wayPoint.transform;
            }
        }

        public override Movable Duplicate()
        {
            // Asks tf.DirtBike to add a handle based on this one at the index right after it.
            return tf.DirtBike.AddHandle(this, tf.DirtBike.GetHandleIndex(this) + 1);
        }

        internal void Destroy()
        {
            selectionGeom.Destroy();
        }

        public float Width
        {
            get
            {
                return wayPoint.width;
            }
            set
            {
                // The waypoint keeps the float, but segments get it truncated: 12.7 stays 12.7 on
                // the waypoint and becomes 12 on each segment. Every segment is marked selected
                // and its tri mesh discarded.
                wayPoint.width = value;
                for (int i = 0; i < segments.Count; i++)
                {
                    DirtBike.Segment s = segments[i];
                    s.selected = true;
                    s.width = (int)value;
                    s.DestroyTriMesh();
                }
            }
        }

        public float Smooth
        {
            get
            {
                return wayPoint.smooth;
            }
            set
            {
                // Same pattern as Width: each segment gets a truncated copy, is marked selected
                // and has its tri mesh discarded.
                wayPoint.smooth = value;
                for (int i = 0; i < segments.Count; i++)
                {
                    DirtBike.Segment s = segments[i];
                    s.selected = true;
                    s.smooth = (int)value;
                    s.DestroyTriMesh();
                }
            }
        }

        public float Banking
        {
            get
            {
                return wayPoint.banking;
            }
            set
            {
                // Truncated to int per segment, as with Width.
                wayPoint.banking = value;
                for (int i = 0; i < segments.Count; i++)
                {
                    DirtBike.Segment s = segments[i];
                    s.selected = true;
                    s.banking = (int)value;
                    s.DestroyTriMesh();
                }
            }
        }

        public void AddSegment()
        {
            // Duplicates the first selected segment, inserts the copy after it and moves the
            // selection off the original. With no selection, sel is -1 and the list lookup throws.
            int sel = SelectedSegmentId;
            DirtBike.Segment s = segments[sel];
            DirtBike.Segment s2 = new DirtBike.Segment(s);
            segments.Insert(sel + 1, s2);
            s.selected = false;
            db.rebuildCollision = true;
        }

        public bool DeleteSegment()
        {
            bool allSelected = true;
            int i;
            for (i = 0; i < segments.Count; i++)
                if (!segments[i].selected)
                {
                    allSelected = false;
                    break;
                }

            // Refuses when every segment is selected, so at least one survives; an empty list also
            // counts as all selected.
            if (allSelected)
                return false;

            bool result = false;
            // Removes each run of selected segments before the last one, then selects the segment
            // before the run, or the one now at index 0. Example: [A*, B, C] removes A and leaves
            // [B*, C]. This loop never removes the last segment.
            for (i = 0; i < segments.Count - 1; i++)
                if (segments[i].selected && segments.Count > 1)
                {
                    while (i < segments.Count - 1 && segments[i].selected)
                    {
                        this[i].DestroyTriMesh();
                        segments.Remove(segments[i]);
                        result = true;
                    }

                    if (i > 0)
                        this[i - 1].selected = true;
                    else
                        this[i].selected = true;
                }

            return result;
        }

        public void SplitSegment()
        {
            // Each selected segment keeps the first half of length, rotation, height and
            // endHeight, by integer division. A copy holding the remainder is inserted before it,
            // and j and i step past the pair. A length of 7 leaves the original at 3, after a new
            // segment of 4.
            for (int i = segments.Count, j = 0; j < i; j++)
            {
                DirtBike.Segment s = segments[j];
                if (s.selected)
                {
                    int l = s.length;
                    int r = s.rotation;
                    int h0 = s.height;
                    int h1 = s.endHeight;
                    DirtBike.Segment s1 = s;
                    s1.length = l / 2;
                    s1.rotation = r / 2;
                    s1.height = h0 / 2;
                    s1.endHeight = h1 / 2;
                    s1.DestroyTriMesh();
                    DirtBike.Segment s2 = new DirtBike.Segment(s1);
                    s2.length = l - l / 2;
                    s2.rotation = r - r / 2;
                    s2.height = h0 - h0 / 2;
                    s2.endHeight = h1 - h1 / 2;
                    segments.Insert(j, s2);
                    j++;
                    i++;
                }
            }
        }

        /// <summary>
        /// Folds each run of selected segments into the first of the run by summing length,
        /// rotation, height and endHeight, so lengths [10*, 20*, 5] become [30*, 5]. i is decreased
        /// with each removal to keep the bound in step with the list.
        /// </summary>
        public void MergeSegment()
        {
            for (int i = segments.Count, j = 0; j < i; j++)
            {
                DirtBike.Segment s = segments[j];
                if (s.selected)
                {
                    s.DestroyTriMesh();
                    // this[j + 1] clamps, so at the list end it returns the last segment, which is
                    // s itself, and the ns != s test stops the loop.
                    DirtBike.Segment ns = this[j + 1];
                    while (ns.selected && ns != s)
                    {
                        s.length += ns.length;
                        s.rotation += ns.rotation;
                        s.height += ns.height;
                        s.endHeight += ns.endHeight;
                        ns.DestroyTriMesh();
                        segments.Remove(ns);
                        i--;
                        ns = this[j + 1];
                    }
                }
            }
        }

        public int NumSelectedSegments
        {
            get
            {
                int r = 0;
                for (int i = 0; i < segments.Count; i++)
                    if (segments[i].selected)
                    {
                        r++;
                    }

                return r;
            }
        }

        /// <summary>
        /// The getter gives the first selected index or -1. The setter clears selection through
        /// db.SelectEverySegment(false) and then selects the clamped index.
        /// </summary>
        public int SelectedSegmentId
        {
            get
            {
                for (int i = 0; i < segments.Count; i++)
                    if (segments[i].selected)
                        return i;

                return -1;
            }
            set
            {
                db.SelectEverySegment(false);
                this[value].selected = true;
            }
        }

        /// <summary>
        /// Accepts the ends in either order and selects inclusively, so (5, 2) selects 2 to 5. The
        /// clamping indexer makes out-of-range ends reselect the edge segment.
        /// </summary>
        public void MultiSelect(int start, int end)
        {
            db.SelectEverySegment(false);
            int s = System.Math.Min(start, end);
            int e = System.Math.Max(start, end);
            for (int i = s; i <= e; i++)
            {
                this[i].selected = true;
            }
        }

        /// <summary>
        /// The setter puts the same value object into every selected slot, and the getter returns
        /// the first selected segment or null.
        /// </summary>
        public DirtBike.Segment SelectedSegment
        {
            set
            {
                for (int i = 0; i < segments.Count; i++)
                {
                    if (segments[i].selected)
                        segments[i] = value;
                }
            }
            get
            {
                if (SelectedSegmentId != -1)
                    return segments[SelectedSegmentId];
                return null;
            }
        }

        /// <summary>
        /// Indexes are clamped to the list range, so -3 reads segment 0. The setter discards the
        /// tri meshes of both the incoming and the replaced segment.
        /// </summary>
        public DirtBike.Segment this[int index]
        {
            set
            {
                value.DestroyTriMesh();
                index = TF.Clamp(0, index, segments.Count - 1);
                segments[index].DestroyTriMesh();
                segments[index] = value;
            }
            get
            {
                index = TF.Clamp(0, index, segments.Count - 1);
                return segments[index];
            }
        }

        public void SetSelectedSegments(DirtBike.ParameterType parameterType, int value, DirtBike.ProfileType profileType)
        {
            for (int i = 0; i < segments.Count; i++)
            {
                DirtBike.Segment s = segments[i];
                if (s.selected)
                {
                    // Segments of another type are skipped unless profileType is All or
                    // FirstOneOnly, and FirstOneOnly stops after the first selected segment is
                    // changed.
                    if (s.type != profileType && profileType != DirtBike.ProfileType.All && profileType != DirtBike.ProfileType.FirstOneOnly)
                    {
                        continue;
                    }

                    switch (parameterType)
                    {
                        case DirtBike.ParameterType.Length:
                            s.length = value;
                            break;
                        case DirtBike.ParameterType.Height:
                            s.height = value;
                            break;
                        case DirtBike.ParameterType.Width:
                            s.width = value;
                            break;
                        case DirtBike.ParameterType.EndHeight:
                            s.endHeight = value;
                            break;
                        case DirtBike.ParameterType.Smooth:
                            s.smooth = value;
                            break;
                        case DirtBike.ParameterType.Rotation:
                            s.rotation = value;
                            break;
                        case DirtBike.ParameterType.Type:
                            s.type = (DirtBike.ProfileType)value;
                            break;
                        case DirtBike.ParameterType.Banking:
                            s.banking = value;
                            break;
                    }
                    s.DestroyTriMesh();

                    if (profileType == DirtBike.ProfileType.FirstOneOnly)
                        return;
                }
            }
        }
    }
}
