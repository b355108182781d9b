using Microsoft.Xna.Framework;

namespace GalteZo.SkinnedModel
{
    /// <summary>
    /// Subclasses decide how Transform is produced; this base only stores LocalTransform and
    /// COGPosition.
    /// </summary>
    public abstract class Movable
    {
        /// <summary>
        /// Internal so code in this assembly can set the flag directly, bypassing any override of
        /// Selected.
        /// </summary>
        internal bool selected;
        internal float deltaHeight;
        /// <summary>
        /// Starts as the all-zero matrix, not Identity, until LocalTransform is assigned. As a
        /// struct, the getter hands out a copy, so editing the returned matrix leaves this one
        /// unchanged.
        /// </summary>
        Matrix localTransform;
        Vector3 cOGPosition;

        /// <summary>
        /// The worldmatrix that transforms from a bonelocal space to worldspace.
        /// </summary>
        /// <value>The world transform.</value>
        public abstract Matrix Transform
        {
            get;
            set;
        }


        /// <summary>
        /// Duplicate this item.
        /// </summary>
        /// <returns>The duplicated item.</returns>
        public abstract Movable Duplicate();


        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="GalteZo.SkinnedModel.Movable"/> is selected.
        /// </summary>
        /// <value><c>true</c> if selected; otherwise, <c>false</c>.</value>
        public virtual bool Selected
        {
            get { return selected; }
            set { selected = value; }
        }


        /// <summary>
        /// Gets or sets the delta height.
        /// All heights are offset by this amount.
        /// </summary>
        /// <value>The delta height.</value>
        public virtual float DeltaHeight
        {
            get { return deltaHeight; }
            // Any value, including negative, is stored as given.
            set { deltaHeight = value; }
        }

        /// <summary>
        /// The transform from the parent bone object to this object.
        /// </summary>
        /// <value>The local transform.</value>
        public Matrix LocalTransform
        {
            get { return localTransform; }
            set { localTransform = value; }
        }

        /// <summary>
        /// Gets or sets the C.O.G. position.
        /// </summary>
        /// <value>The C.O.G. position.</value>
        public Vector3 COGPosition
        {
            get { return cOGPosition; }
            set { cOGPosition = value; }
        }
    }
}
