/*
 * Describes a loaded model's skeleton. FrameInfo holds per-frame geometry and bounds, and
 * ModelInfo owns the bind pose, its inverses, the parent index table and a name-to-index map. The
 * ModelInfo constructor links every frame back to it through parentInfo, which Parent and Children
 * depend on. Collision and selection index arrays are built lazily from the per-part index lists
 * and cached.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Ode;

namespace GalteZo.SkinnedModel
{
    /// <summary>
    /// Each value indexes one of the four FrameInfo.centerLength entries, and FrameInfoReader fills
    /// them in this numeric order.
    /// </summary>
    public enum CenterLengthType
    {
        Average = 0,
        AverageGeometryOnly = 1, // for all ships
        MinMax = 2,
        MinMaxGeometryOnly = 3 // for all ships
    };

    /// <summary>
    /// A center point and per-axis lengths, stored once per CenterLengthType.
    /// </summary>
    public struct CenterLength
    {
        public Vector3 center;
        public Vector3 lengths;
    }

    public class FrameInfo
    {
        public List<dVector3> vertexList;
        public List<List<int>> meshPartIndexList; // numbers of vertices forming the bone as dots are not connected they are used to test mouse/objects inside frustrum
        /// <summary>
        /// Holds one flag per mesh part, parallel to meshPartIndexList. The reader sets every flag
        /// true, and RecomputeIndices leaves out parts whose flag is false.
        /// </summary>
        public bool[] meshPartCollisionEnabled;

        /// <summary>
        /// Has four slots, indexed by CenterLengthType.
        /// </summary>
        public CenterLength[] centerLength = new CenterLength[(int)(CenterLengthType.MinMaxGeometryOnly + 1)];

        public dVector3[] vertices;
        public string name;
        public Vector3 Min;
        public Vector3 Max;
        public Vector3 lengths = new Vector3(1, 1, 1);
        public int frameIndex;
        public ModelInfo parentInfo;
        /// <summary>
        /// Filled by the Children getter on first access and never cleared afterwards.
        /// </summary>
        private List<FrameInfo> children;

        public bool frameHadVertices;
        public object triMeshData;
        public object selectionTriMeshData;
        public object dsTriMeshData;
        public int shapeType; // 0 = none, 1 = trimesh, 2 = box
        public object shape;
        public object selectionShape;
        /// <summary>
        /// Cached result of RecomputeIndices, which stays null until Indices is first read for a
        /// frame with vertices.
        /// </summary>
        private int[] indices;
        private int[] selectionIndices;
        /// <summary>
        /// Concatenates the index lists of collision-enabled parts in part order. For example,
        /// parts [0,1,2] and [3,4,5] with only the second enabled give [3,4,5]. It then clears
        /// triMeshData and dsTriMeshData, which were built from the old indices. It requires mesh
        /// data to have been read, since otherwise both lists are null.
        /// </summary>
        public void RecomputeIndices()
        {
            List<int> tmp = new List<int>();
            for (int i = 0; i < meshPartCollisionEnabled.Length; i++)
            {
                if (meshPartCollisionEnabled[i] == true)
                {
                    tmp.AddRange(meshPartIndexList[i]);
                }
            }
            indices = tmp.ToArray();
            triMeshData = null;
            dsTriMeshData = null;
        }

        /// <summary>
        /// Returns null for frames without vertices; otherwise it builds the array once. After
        /// changing meshPartCollisionEnabled, call RecomputeIndices to refresh the cache.
        /// </summary>
        public int[] Indices
        {
            get
            {
                if (indices == null && frameHadVertices == true)
                {
                    RecomputeIndices();
                }
                return indices;
            }
        }

        /// <summary>
        /// Joins every part's indices, ignoring the collision flags, and caches the result. No
        /// method rebuilds this cache.
        /// </summary>
        public int[] SelectionIndices
        {
            get
            {
                if (selectionIndices == null && frameHadVertices == true)
                {
                    List<int> tmp = new List<int>();
                    for (int i = 0; i < meshPartIndexList.Count; i++)
                    {
                        tmp.AddRange(meshPartIndexList[i]);
                    }
                    selectionIndices = tmp.ToArray();
                }
                return selectionIndices;
            }
        }

        /// <summary>
        /// Reads this frame's parent index from the owner's skeletonHierarchy. A value of -1 marks
        /// a root and yields null. parentInfo must already be set.
        /// </summary>
        public FrameInfo Parent
        {
            get
            {
                if (parentInfo.skeletonHierarchy[this.frameIndex] != -1)
                {
                    return parentInfo.frameInfo[parentInfo.skeletonHierarchy[this.frameIndex]];
                }
                return null;
            }
        }

        /// <summary>
        /// On first access, scans every frame of the owning model once and keeps those whose Parent
        /// is this frame.
        /// </summary>
        public List<FrameInfo> Children
        {
            get
            {
                if (children == null)
                {
                    children = new List<FrameInfo>();
                    foreach (FrameInfo fi in parentInfo.frameInfo)
                    {
                        if (fi.Parent == this)
                        {
                            children.Add(fi);
                        }
                    }
                }
                return children;
            }
        }
        // Local transform of triangular and selection boundingbox
        // i.e. rotation around top of column
        public Matrix shapeLocalTransform = Matrix.Identity;
        public Matrix selectionShapeLocalTransform = Matrix.Identity;
    }

    /// <summary>
    /// Owns the skeleton lists, which are all indexed by frame index, together with render settings
    /// for the whole model.
    /// </summary>
    public class ModelInfo
    {
        public IList<Matrix> bindPose;
        public IList<Matrix> inverseBindPose;
        public IList<Matrix> absoluteTransform;
        public IList<int> skeletonHierarchy;
        public IList<FrameInfo> frameInfo;
        public bool skinning;
        public bool receiveShadows;
        public Dictionary<string, int> boneMap;
        public CullMode cullMode = CullMode.CullCounterClockwiseFace;
        public float radius = -1;
        public Color color = Color.White;

        /// <summary>
        /// Builds inverseBindPose by inverting each absolute transform in order, so index i matches
        /// frame i. It then maps each non-empty frame name to its index, and a repeated name makes
        /// Dictionary.Add throw. Finally, it points each frame's parentInfo at this model, which
        /// Parent and Children need.
        /// </summary>
        public ModelInfo(IList<Matrix> bindPose, IList<Matrix> absoluteTransform, IList<int> skeletonHierarchy,
                         IList<FrameInfo> frameInfo, bool skinning, bool receiveShadows, Color color)
        {
            this.bindPose = bindPose;
            this.absoluteTransform = absoluteTransform;
            this.skeletonHierarchy = skeletonHierarchy;
            this.frameInfo = frameInfo;
            this.skinning = skinning;
            this.receiveShadows = receiveShadows;
            this.inverseBindPose = new List<Matrix>();
            this.color = color;

            foreach (Matrix m in absoluteTransform)
            {
                inverseBindPose.Add(Matrix.Invert(m));
            }

            boneMap = new Dictionary<string, int>();
            for (int i = 0, n = frameInfo.Count; i < n; i++)
            {
                FrameInfo fi = frameInfo[i];
                string name = fi.name;
                // There may be many bones without a name - especially on ships - don't add them all to the map
                if (!String.IsNullOrEmpty(name))
                {
                    boneMap.Add(name, i);
                }
                fi.parentInfo = this;
            }
        }
    }
}
