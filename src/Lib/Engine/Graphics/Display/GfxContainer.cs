/*
 * Groups child displays built from a ContainerDescr and pushes most display state down to them.
 * The constructor copies the descriptor's area and hot spot. InitDisplay then creates one child
 * per element that has a descriptor, sizes and initializes every child, optionally fits the
 * container to its children, and positions them. Position, color, visibility, scale, text, depth,
 * context, cache hooks and disposal are all forwarded through mElements, so nested containers pass
 * them on in turn. Depth set on the container is kept in mDepth so that children created later
 * inherit it.
 */
using Lib.Engine;
using Lib.Engine.Graphics.Keyframer;
using System.Collections.Generic;
using UnityEngine;
using Lib.Engine.Descriptor;

namespace Lib.Engine.Graphics.Display
{
    /// <summary>
    /// The GfxContainer class implements a GfxDisplay that holds a number of other GfxDisplay elements.
    /// At the current time there are two types of elements that a GfxContainer can manage: other containers
    /// and instances of the GfxSprite class.
    /// </summary>
    public class GfxContainer : GfxDisplay, Descriptor.IUEditRegisterable
    {
        /// <summary>
        /// Viewport name handed to each child descriptor's CreateDisplay; may be null.
        /// </summary>
        protected string mViewport;
        protected List<GfxDisplay> mElements;           // A list of elements which represent the container's children
        protected ContainerDescr mDescr;
        /// <summary>
        /// Set by ResizeToChildren; makes InitDisplay re-measure the container after its children
        /// are initialized.
        /// </summary>
        protected bool mDoResize;
        /// <summary>
        /// Depth last assigned through the Depth setter. -1 means none was set, and
        /// CreateChildElementBase passes it to new children only when it differs from -1.
        /// </summary>
        private float mDepth;

        /// <summary>
        /// Initialize a new instance of GfxContainer with a specific descriptor and viewport if any.
        /// </summary>
        public GfxContainer(ContainerDescr descr, string viewport = null)
        {
            mViewport = viewport;
            mDescr = descr;
            mArea.Set(mDescr.Area.Val.x, mDescr.Area.Val.y, mDescr.Area.Val.width, mDescr.Area.Val.height);
            mHotSpot.Set(mDescr.HotSpot.Val.x, mDescr.HotSpot.Val.y);
            mElements = new List<GfxDisplay>();
            mDepth = -1;
        }

        /// <summary>
        /// Returns the live list, so callers that add or remove entries change what the container
        /// forwards to.
        /// </summary>
        public List<GfxDisplay> Elements
        {
            get { return mElements; }
        }

        public override Rect Area
        {
            // Reports the size at origin 0,0, so a parent measuring this container sees only its
            // width and height, not the position held in mArea.
            get { return new Rect(0, 0, mArea.width, mArea.height); }
        }

        public override bool ForceRefresh
        {
            set
            {
                for (int i = 0; i < mElements.Count; ++i)
                {
                    mElements[i].ForceRefresh = value;
                }
            }
        }

        public override void OnLoadedFromCache()
        {
            base.OnLoadedFromCache();
            for (int i = 0; i < mElements.Count; ++i)
            {
                mElements[i].OnLoadedFromCache();
            }
        }

        public override void OnStoredInCache()
        {
            base.OnStoredInCache();
            for (int i = 0; i < mElements.Count; ++i)
            {
                mElements[i].OnStoredInCache();
            }
        }

        /// <summary>
        /// Dispose of the GfxContainer.
        /// </summary>
        public override void Dispose()
        {
            // Dispose of all the child elements
            for (int a = 0; a < mElements.Count; a++)
            {
                mElements[a].Dispose();
            }

            // The list is set to null after the children are disposed, so no member that walks
            // mElements may be used after Dispose.
            mElements = null;
            base.Dispose();
        }

        public override void InitDisplay()
        {
            bool cacheAnimationTimelines = mDescr.CacheAnimationTimeline;
            // Counts how many times each descriptor hash has been seen, so that each repeat of a
            // descriptor gets its own timeline cache key.
            Dictionary<int, int> descrHash = cacheAnimationTimelines ? new Dictionary<int, int>() : null;

            for (int a = 0; a < mDescr.Elements.Length; a++)
            {
                ContainerDescr.Element c = mDescr.Elements[a];
                Descr descr = c.Descr;
                string cacheAnimTimelineKeySuffix = null;
                if (cacheAnimationTimelines && descr != null)
                {
                    // The first element with a given hash finds no entry and keeps index 0, giving
                    // key "h_0". The second finds 0 and bumps it to 1, giving "h_1", so identical
                    // descriptors do not share one key.
                    int hash = descr.GetHashCode();
                    int index = 0;
                    if (descrHash.TryGetValue(hash, out index))
                    {
                        index++;
                    }
                    descrHash[hash] = index;
                    cacheAnimTimelineKeySuffix = "" + hash + "_" + index;
                }

                // Elements without a descriptor are skipped, so mElements can hold fewer entries
                // than mDescr.Elements.
                if (descr != null)
                {
                    CreateChildElement(
                        descr,
                        new Rect(c.Indent.Val),
                        c.FrameSpeed,
                        c.Value,
                        c.StartingFrame,
                        c.IsMirrored,
                        cacheAnimTimelineKeySuffix);
                }
            }

            // Children are initialized only after all of them are created, and each is sized to
            // the container's current area before its own InitDisplay runs.
            for (int a = 0; a < mElements.Count; a++)
            {
                InitChildElement(mElements[a]);
            }

            // Measuring comes after the children's InitDisplay, so their areas are final when they
            // are measured.
            if (mDoResize)
            {
                ResizeToChildren();
            }

            // Places every child at the container's computed top-left once the sizes are known.
            UpdateVisualPos();
        }

        public override Color32 Color
        {
            set
            {
                base.Color = value;

                for (int a = 0; a < mElements.Count; ++a)
                {
                    mElements[a].Color = value;
                }
            }
        }

        public override bool IsLoaded
        {
            get
            {
                // A container with no children counts as loaded.
                for (int a = 0; a < mElements.Count; a++)
                {
                    if (!mElements[a].IsLoaded)
                    {
                        return false;
                    }
                }
                return true;
            }
        }


        protected override void UpdateVisualPos()
        {
            // The base call turns PosX/PosY, the hot spot and the indent into mArea.x/y. Each
            // child is then positioned at that point and applies its own hot spot and indent.
            base.UpdateVisualPos();

            for (int a = 0; a < mElements.Count; a++)
            {
                mElements[a].SetPosition(mArea.x, mArea.y);
            }
        }

        public override bool Visible
        {
            set
            {
                base.Visible = value;

                for (int a = 0; a < mElements.Count; a++)
                {
                    mElements[a].Visible = value;
                }
            }
        }

        /// <summary>
        /// Changes only this container's size and leaves the children untouched.
        /// </summary>
        private void SetArea(float width, float height)
        {
            mArea.width = width;
            mArea.height = height;
        }
        public override void SetSize(float width, float height)
        {
            SetArea(width, height);
            for (int i = 0; i < mElements.Count; ++i)
            {
                // Every child gets the container's full size. GfxSprite ignores it, because its
                // SetSize is empty.
                mElements[i].SetSize(mArea.width, mArea.height);
            }
        }

        /// <summary>
        /// Width and height become the largest child width and the largest child height, taken
        /// separately. With no children both become 0.
        /// </summary>
        private void MeasureContainer()
        {
            // Determine our Width and Height by checking out our children
            float maxWidth = 0;
            float maxHeight = 0;
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            foreach (GfxDisplay displayElem in mElements)
            {
                maxWidth = System.Math.Max(displayElem.Area.width, maxWidth);
                maxHeight = System.Math.Max(displayElem.Area.height, maxHeight);
                minX = System.Math.Min(minX, displayElem.Area.x);
                minY = System.Math.Min(minY, displayElem.Area.y);
            }
            SetArea(maxWidth, maxHeight);
        }

        /// <summary>
        /// Nested containers are resized first, depth-first, so their sizes are current when this
        /// container measures them. The result is then pushed back to every child through SetSize.
        /// </summary>
        public void ResizeToChildren()
        {
            mDoResize = true;

            for (int i = 0; i < mElements.Count; ++i)
            {
                if (mElements[i] is GfxContainer)
                {
                    (mElements[i] as GfxContainer).ResizeToChildren();
                }
            }

            MeasureContainer();
            SetSize(mArea.width, mArea.height);
        }

        public void InitChildElement(GfxDisplay dispElement)
        {
            // The child gets its size before InitDisplay, so a nested container creates and sizes
            // its own children against that size.
            dispElement.SetSize(mArea.width, mArea.height);
            dispElement.InitDisplay();
        }

        public GfxDisplay CreateChildElement(Descr descr, Rect indent, float frameSpeed, string value, int startingFrame, bool mirrored, string cacheAnimTimelineKey)
        {
            GfxDisplay dispElement = descr.CreateDisplay(mViewport, mirrored);
            // Passes the container's own hot spot, which offsets the child's indent.
            CreateChildElementBase(indent, dispElement, frameSpeed, value, HotSpot, startingFrame, cacheAnimTimelineKey);
            return dispElement;
        }

        private void CreateChildElementBase(Rect indent, GfxDisplay dispElement, float frameSpeed, string value, Vector2 hotSpot, int startingFrame, string cacheAnimTimelineKey)
        {
            // Example: an indent of (5, 8) with a container hot spot of (10, 20) becomes an indent
            // of (15, 28).
            indent.x += hotSpot.x;
            indent.y += hotSpot.y;
            dispElement.SetIndent(indent.x, indent.y, indent.width, indent.height);
            dispElement.SetText(value);
            // A negative starting frame leaves the display's own frame choice in place.
            if (startingFrame >= 0)
            {
                dispElement.StartingFrame = startingFrame;
            }
            // Once Depth has been assigned, new children are layered relative to it, just as the
            // existing children were.
            if (mDepth != -1f)
            {
                dispElement.ParentDepth = mDepth;
            }
            mElements.Add(dispElement);
            // Only sprites that already have an animator get the key, and the key's setter may
            // swap in a cached animator.
            if (dispElement is GfxSprite && !string.IsNullOrEmpty(cacheAnimTimelineKey))
            {
                GfxSprite gfxSprite = dispElement as GfxSprite;
                if (gfxSprite.Animator != null)
                {
                    gfxSprite.CacheAnimationTimelineKey = cacheAnimTimelineKey;
                }
            }
        }

        public override void SetText(string value)
        {
            mElements.ForEach((x) => x.SetText(value));
        }

        public override void SetScale(float scale)
        {
            base.SetScale(scale);
            for (int i = 0; i < mElements.Count; ++i)
            {
                mElements[i].SetScale(scale);
            }
        }

        public override void SetInstanceData(Vector4 id)
        {
            for (int i = 0; i < mElements.Count; ++i)
            {
                mElements[i].SetInstanceData(id);
            }
        }

        public override float Depth
        {
            get
            {
                // Reports the depth of the first direct GfxSprite child in list order. Nested
                // containers are not searched, and with no sprite child the base value -1 is
                // returned.
                for (int a = 0; a < mElements.Count; a++)
                {
                    if (mElements[a] is GfxSprite)
                    {
                        return ((GfxSprite)mElements[a]).Depth;
                    }
                }
                return base.Depth;
            }
            set
            {
                // Stored as the container's depth and in mDepth, then passed as the parent depth
                // so each child works out its own depth relative to it.
                float depth = value;
                base.Depth = depth;
                mDepth = depth;

                for (int a = 0; a < mElements.Count; a++)
                {
                    mElements[a].ParentDepth = depth;
                }
            }
        }

        public override void SetContext(Lib.Engine.GameData.Context c)
        {
            for (int a = 0; a < mElements.Count; a++)
            {
                mElements[a].SetContext(c);
            }
        }

        public override void CreateKeyframerMapping(ref Dictionary<string, GfxDisplay> mapping)
        {
            // Registers this container under the descriptor's keyframer name when that name is not
            // empty, then lets every child add its entries to the same dictionary.
            CreateKeyframerMappingThis(mDescr.KeyframerName, ref mapping);

            for (int i = 0; i < mElements.Count; ++i)
            {
                mElements[i].CreateKeyframerMapping(ref mapping);
            }
        }
    }
}
