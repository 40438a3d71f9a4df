/*
 * Builds and animates a power-line overlay between powered buildings on a grid. When
 * RequestRefresh has set the flag, Update runs DoRefreshPowerLines, which turns the building and
 * bonus-node lists into source nodes, unpowered nodes and obstacle cells, and links nodes that lie
 * within mPoweredDistance. GeneratePaths then grows a tree outward from the outposts in rounds,
 * giving each new node a parent by a lexicographic link cost. Each tree link across an unblocked
 * gap becomes a pair of isometric points in mPowerLines, with two clones each of a line, a
 * connection and a pulse shape in parallel lists. Update lays those shapes along each half of the
 * line and runs the pulse timers. The six templates load asynchronously: no shapes are made or
 * updated until all have arrived, and the last one to arrive requests a rebuild.
 */
namespace Game.Entity.Base
{
    using System;
    using System.Collections.Generic;
    using Lib.Core;
    using Lib.Core.Logging;
    using Lib.Core.Math;
    using Lib.Core.Process;
    using Lib.Core.Utils;
    using Lib.Engine.Graphics;
    using Lib.Engine.Graphics.Display;
    using global::Game;
    using UnityEngine;

    /// <summary>
    /// Owns every shape it clones as well as the six templates. Callers call Update each frame with
    /// the current building and bonus-node lists, and Dispose releases the shapes.
    /// </summary>
    public class PowerGrid : Disposable
    {
        private static Logger log = Log.GetLoggerForClass(typeof(global::Game.Entity.Base.PowerGrid));
        /// <summary>
        /// Tolerance used for grid-coordinate comparisons in the neighbour, quadrant and overlap
        /// tests.
        /// </summary>
        private const float EPSILON = 1E-05F;
        /// <summary>
        /// Results of PathLessThan: LESS keeps the current best, EQUAL marks a tie, and GREATER
        /// means the candidate beats it.
        /// </summary>
        private const int DISTANCE_LESS = -1;
        private const int DISTANCE_EQUAL = 0;
        private const int DISTANCE_GREATER = 1;
        /// <summary>
        /// Set by RequestRefresh and consumed by the next Update, so any number of requests between
        /// frames cause one rebuild.
        /// </summary>
        private bool mShouldRefreshPowerLines;
        /// <summary>
        /// Largest step count, as AddNeighbours measures it, at which two buildings still link.
        /// Touching buildings measure 1, so the default 2 spans one empty cell in a straight line,
        /// or a corner-to-corner touch.
        /// </summary>
        private int mPoweredDistance = 2;
        /// <summary>
        /// Converts grid positions scaled by TileSize into isometric screen positions for drawing.
        /// </summary>
        private IsoCartXForms mIso;
        /// <summary>
        /// Templates loaded in the constructor; every drawn shape is a clone of one. The occluded
        /// variants are requested on the second of the two layer names.
        /// </summary>
        protected GfxShape mPowerLineOccludedShapeTemplate;
        protected GfxShape mPowerLineShapeTemplate;
        protected GfxShape mPowerLineConnectionShapeTemplate;
        protected GfxShape mPowerLineOccludedConnectionShapeTemplate;
        protected GfxShape mPowerLinePulseShapeTemplate;
        protected GfxShape mPowerLineOccludedPulseShapeTemplate;
        /// <summary>
        /// Isometric endpoints stored in pairs: entry 2k is the start of link k and entry 2k+1 is
        /// its end. Once loading is done, the three shape lists and mPowerLinePulseShapeTimes run
        /// parallel to this list, index for index.
        /// </summary>
        protected List<Vector2> mPowerLines = new List<Vector2>();
        /// <summary>
        /// Scratch list. CalcOcclusion appends a start flag and an end flag, and AddLineGfx reads
        /// the last two and clears the list.
        /// </summary>
        protected List<bool> mPowerLinesOccluded = new List<bool>();
        protected List<GfxShape> mPowerLineShapes = new List<GfxShape>();
        protected List<GfxShape> mPowerLineConnectionShapes = new List<GfxShape>();
        protected List<GfxShape> mPowerLinePulseShapes = new List<GfxShape>();
        /// <summary>
        /// Pulse countdowns. Update only reads and decrements the even entry of each pair, and
        /// starts a pulse once that entry reaches zero.
        /// </summary>
        protected List<float> mPowerLinePulseShapeTimes = new List<float>();
        /// <summary>
        /// Snapshot of the previous build's endpoints and animation times, taken by UpdateGfxCache
        /// before the shapes are disposed, so that matching links can resume their animation. It
        /// holds only values, no shapes.
        /// </summary>
        protected List<Vector2> mCachePowerLines = new List<Vector2>();
        protected List<float> mCacheAnimTimeLines = new List<float>();
        protected List<float> mCacheAnimTimePulse = new List<float>();
        protected List<float> mCachePowerLinePulseShapeTimes = new List<float>();
        protected List<float> mCacheAnimTimeConnection = new List<float>();
        /// <summary>
        /// Scratch vectors that are overwritten on each use. mUpVec stays (0,1) and is the
        /// reference direction for the occlusion tests.
        /// </summary>
        protected Vector2 mLineNormal = new Vector2(0F, 0F);
        protected Vector2 mUpVec = new Vector2(0F, 1F);
        protected Vector2 mStart = new Vector2(0F, 0F);
        protected Vector2 mEnd = new Vector2(0F, 0F);
        protected Vector2 mCenter = new Vector2(0F, 0F);
        protected Vector2 mCenterSource = new Vector2(0F, 0F);
        protected Vector2 mCenterTarget = new Vector2(0F, 0F);
        /// <summary>
        /// Number of shape templates still loading. While it is above zero, no shapes are created
        /// and Update stops right after any refresh.
        /// </summary>
        protected int mLoadingCount;
        /// <summary>
        /// Range of the random wait between pulses, in the same units as the dt passed to Update.
        /// </summary>
        protected float mPulseMinTime = 4F;
        protected float mPulseMaxTime = 8F;
        /// <summary>
        /// Starts six asynchronous template loads (a line, a pulse and a connection shape, each on
        /// two layers) and returns before they finish.
        /// </summary>
        public PowerGrid(float tileSize, float viewAngle)
        {
            this.mIso = new IsoCartXForms(tileSize, viewAngle);
            // Must equal the number of CreateShape calls below, because each callback decrements
            // it once. Setting it first means a callback that runs at once still sees the full
            // count.
            this.mLoadingCount = 6;
            Singleton<Gfx>.Inst.CreateShape("ui/shapes/powerspacing/line.txt", "buildingstop2", Call<GfxShape>.Make(new  Delegate<GfxShape>(OnPowerLineShapeLoaded)), 0);
            Singleton<Gfx>.Inst.CreateShape("ui/shapes/powerspacing/line.txt", "buildingsbot", Call<GfxShape>.Make(new  Delegate<GfxShape>(OnPowerLineOccludedShapeLoaded)), 0);
            Singleton<Gfx>.Inst.CreateShape("ui/shapes/powerspacing/activebridge.txt", "buildingstop2", Call<GfxShape>.Make(new  Delegate<GfxShape>(OnPowerLinePulseShapeLoaded)), 0);
            Singleton<Gfx>.Inst.CreateShape("ui/shapes/powerspacing/activebridge.txt", "buildingsbot", Call<GfxShape>.Make(new  Delegate<GfxShape>(OnPowerLineOccludedPulseShapeLoaded)), 0);
            Singleton<Gfx>.Inst.CreateShape("ui/shapes/powerspacing/connection.txt", "buildingstop2", Call<GfxShape>.Make(new  Delegate<GfxShape>(OnPowerSpacingConnectionShapeLoaded)), 0);
            Singleton<Gfx>.Inst.CreateShape("ui/shapes/powerspacing/connection.txt", "buildingsbot", Call<GfxShape>.Make(new  Delegate<GfxShape>(OnPowerSpacingOccludedConnectionShapeLoaded)), 0);
        }

        /// <summary>
        /// Takes effect at the next Update, which rebuilds all links with the new range.
        /// </summary>
        public void SetPoweredDistance(int distance)
        {
            this.mPoweredDistance = distance;
            this.RequestRefresh();
        }

        /// <summary>
        /// Each of the six load callbacks stores its template and counts down. Whichever arrives
        /// last requests a rebuild, so links laid out while templates were missing get their
        /// shapes.
        /// </summary>
        private void OnPowerSpacingConnectionShapeLoaded(GfxShape shape)
        {
            this.mPowerLineConnectionShapeTemplate = shape;
            if (--this.mLoadingCount == 0)
            {
                this.RequestRefresh();
            }
        }

        private void OnPowerSpacingOccludedConnectionShapeLoaded(GfxShape shape)
        {
            this.mPowerLineOccludedConnectionShapeTemplate = shape;
            if (--this.mLoadingCount == 0)
            {
                this.RequestRefresh();
            }
        }

        private void OnPowerLineOccludedShapeLoaded(GfxShape shape)
        {
            this.mPowerLineOccludedShapeTemplate = shape;
            if (--this.mLoadingCount == 0)
            {
                this.RequestRefresh();
            }
        }

        private void OnPowerLineShapeLoaded(GfxShape shape)
        {
            this.mPowerLineShapeTemplate = shape;
            if (--this.mLoadingCount == 0)
            {
                this.RequestRefresh();
            }
        }

        private void OnPowerLinePulseShapeLoaded(GfxShape shape)
        {
            this.mPowerLinePulseShapeTemplate = shape;
            if (--this.mLoadingCount == 0)
            {
                this.RequestRefresh();
            }
        }

        private void OnPowerLineOccludedPulseShapeLoaded(GfxShape shape)
        {
            this.mPowerLineOccludedPulseShapeTemplate = shape;
            if (--this.mLoadingCount == 0)
            {
                this.RequestRefresh();
            }
        }

        /// <summary>
        /// Returns a fresh clone of the occluded or plain template, or null if that template has
        /// not been delivered. The line and pulse factories below follow the same rule.
        /// </summary>
        private GfxShape CreatePowerSpacingConnectionShape(bool occluded)
        {
            if (occluded)
            {
                if (this.mPowerLineOccludedConnectionShapeTemplate != null)
                {
                    return this.mPowerLineOccludedConnectionShapeTemplate.Clone(null);
                }
            }
            else if (this.mPowerLineConnectionShapeTemplate != null)
            {
                return this.mPowerLineConnectionShapeTemplate.Clone(null);
            }
            return null;
        }

        private GfxShape CreatePowerSpacingShape(bool occluded)
        {
            if (occluded)
            {
                if (this.mPowerLineOccludedShapeTemplate != null)
                {
                    return this.mPowerLineOccludedShapeTemplate.Clone(null);
                }
            }
            else if (this.mPowerLineShapeTemplate != null)
            {
                return this.mPowerLineShapeTemplate.Clone(null);
            }
            return null;
        }

        private GfxShape CreatePowerSpacingPulseShape(bool occluded)
        {
            if (occluded)
            {
                if (this.mPowerLineOccludedPulseShapeTemplate != null)
                {
                    return this.mPowerLineOccludedPulseShapeTemplate.Clone(null);
                }
            }
            else if (this.mPowerLinePulseShapeTemplate != null)
            {
                return this.mPowerLinePulseShapeTemplate.Clone(null);
            }
            return null;
        }

        /// <summary>
        /// Only sets a flag. The work happens in the next Update, which must be passed the building
        /// and bonus-node lists.
        /// </summary>
        public void RequestRefresh()
        {
            this.mShouldRefreshPowerLines = true;
        }

        /// <summary>
        /// Releases the drawn shapes and all six templates. The cache lists are left alone because
        /// they hold only positions and times.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            Disposable.SafeDispose(ref this.mPowerLineShapes);
            Disposable.SafeDispose(ref this.mPowerLineConnectionShapes);
            Disposable.SafeDispose(ref this.mPowerLinePulseShapes);
            Disposable.SafeDispose(ref this.mPowerLineShapeTemplate);
            Disposable.SafeDispose(ref this.mPowerLineOccludedShapeTemplate);
            Disposable.SafeDispose(ref this.mPowerLinePulseShapeTemplate);
            Disposable.SafeDispose(ref this.mPowerLineConnectionShapeTemplate);
            Disposable.SafeDispose(ref this.mPowerLineOccludedConnectionShapeTemplate);
            Disposable.SafeDispose(ref this.mPowerLineOccludedPulseShapeTemplate);
            this.mPowerLinesOccluded.Clear();
            this.mPowerLinePulseShapeTimes.Clear();
        }

        /// <summary>
        /// Snapshots the current links before disposing every drawn shape, so AddLineGfx can still
        /// match old links afterwards. mPowerLines itself is cleared later, by GeneratePaths.
        /// </summary>
        private void ClearLineGfx()
        {
            this.UpdateGfxCache();
            Disposable.SafeDisposeAndClear<GfxShape>(this.mPowerLineShapes);
            Disposable.SafeDisposeAndClear<GfxShape>(this.mPowerLineConnectionShapes);
            Disposable.SafeDisposeAndClear<GfxShape>(this.mPowerLinePulseShapes);
            this.mPowerLinesOccluded.Clear();
            this.mPowerLinePulseShapeTimes.Clear();
        }

        private void UpdateGfxCache()
        {
            this.mCachePowerLines.Clear();
            this.mCacheAnimTimeLines.Clear();
            this.mCacheAnimTimePulse.Clear();
            this.mCacheAnimTimeConnection.Clear();
            this.mCachePowerLinePulseShapeTimes.Clear();
            int i = this.mPowerLines.Count;
            // Snapshots only a complete build. While templates load, mPowerLines gains points but
            // no shapes, so the two counts differ. In a complete build, point index i pairs with
            // shape index i in every list.
            if ((this.mLoadingCount <= 0) && (this.mPowerLineShapes.Count == i))
            {
                for (int j = 0; j < i; j++)
                {
                    this.mCachePowerLines.Add(this.mPowerLines[j]);
                    this.mCacheAnimTimeLines.Add(this.mPowerLineShapes[j].TimeAccum);
                    this.mCacheAnimTimePulse.Add(this.mPowerLinePulseShapes[j].TimeAccum);
                    this.mCacheAnimTimeConnection.Add(this.mPowerLineConnectionShapes[j].TimeAccum);
                    this.mCachePowerLinePulseShapeTimes.Add(this.mPowerLinePulseShapeTimes[j]);
                }
            }
        }

        /// <summary>
        /// Returns the first i where cache entry i is within about 0.03 of start and entry i+1 is
        /// within about 0.03 of end (squared distance below 0.001). With fewer than two cached
        /// points the loop never runs and the result is -1.
        /// </summary>
        private int FindCachedLink(Vector2 start, Vector2 end)
        {
            int n = this.mCachePowerLines.Count - 1;
            for (int i = 0; i < n; i++)
            {
                float sm = (this.mCachePowerLines[i] - start).sqrMagnitude;
                if (sm < 0.001F)
                {
                    sm = (this.mCachePowerLines[i + 1] - end).sqrMagnitude;
                    if (sm < 0.001F)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Creates the six shapes for one link and seeds their animation times. They are appended
        /// so that their indices match the two points AddPowerLine has just added to mPowerLines.
        /// </summary>
        private void AddLineGfx(Vector2 start, Vector2 end, Vector2 centerTarget, Vector2 centerSource)
        {
            // While templates are loading, the link keeps its points but gets no shapes; the
            // refresh requested by the last load builds them.
            if (this.mLoadingCount > 0)
            {
                return;
            }
            this.CalcOcclusion(start, end, centerTarget, centerSource);
            // CalcOcclusion has just appended exactly two flags: start, then end.
            bool occlStart = this.mPowerLinesOccluded[this.mPowerLinesOccluded.Count - 2];
            bool occlEnd = this.mPowerLinesOccluded[this.mPowerLinesOccluded.Count - 1];
            this.mPowerLinesOccluded.Clear();
            GfxShape connSrc;
            GfxShape connDst;
            GfxShape lnSrc;
            GfxShape lnDst;
            GfxShape pluseSrc;
            GfxShape pluseDst;
            int idx = this.FindCachedLink(start, end);
            bool foundCachedLink = idx >= 0;
            connSrc = this.CreatePowerSpacingConnectionShape(occlStart);
            connDst = this.CreatePowerSpacingConnectionShape(occlEnd);
            lnSrc = this.CreatePowerSpacingShape(occlStart);
            lnDst = this.CreatePowerSpacingShape(occlEnd);
            // The pulse halves take the opposite flags from the line halves because Update draws
            // the first pulse half at the end point and the second at the start point. Each half
            // therefore uses the occlusion of the endpoint it touches.
            pluseSrc = this.CreatePowerSpacingPulseShape(occlEnd);
            pluseDst = this.CreatePowerSpacingPulseShape(occlStart);
            this.mPowerLineShapes.Add(lnSrc);
            this.mPowerLineShapes.Add(lnDst);
            this.mPowerLineConnectionShapes.Add(connSrc);
            this.mPowerLineConnectionShapes.Add(connDst);
            this.mPowerLinePulseShapes.Add(pluseSrc);
            this.mPowerLinePulseShapes.Add(pluseDst);
            // A link with the same endpoints as before carries over every animation time and both
            // pulse countdowns, so a rebuild causes no visible jump.
            if (foundCachedLink)
            {
                lnSrc.TimeAccum = this.mCacheAnimTimeLines[idx];
                lnDst.TimeAccum = this.mCacheAnimTimeLines[idx + 1];
                connSrc.TimeAccum = this.mCacheAnimTimeConnection[idx];
                connDst.TimeAccum = this.mCacheAnimTimeConnection[idx + 1];
                pluseSrc.TimeAccum = this.mCacheAnimTimePulse[idx];
                pluseDst.TimeAccum = this.mCacheAnimTimePulse[idx + 1];
                this.mPowerLinePulseShapeTimes.Add(this.mCachePowerLinePulseShapeTimes[idx]);
                this.mPowerLinePulseShapeTimes.Add(this.mCachePowerLinePulseShapeTimes[idx + 1]);
            }
            else
            {
                // A new link starts both line halves at one random time up to 10. Both countdowns
                // start at one random value between 0 and mPulseMaxTime, which staggers the pulses
                // across links.
                float animTime = UnityEngine.Random.value * 10F;
                lnSrc.TimeAccum = animTime;
                lnDst.TimeAccum = animTime;
                float pm = Mathf.Lerp(0F, this.mPulseMaxTime, UnityEngine.Random.value);
                this.mPowerLinePulseShapeTimes.Add(pm);
                this.mPowerLinePulseShapeTimes.Add(pm);
            }
        }

        /// <summary>
        /// Decides for each endpoint whether it uses the occluded variant, from the direction of
        /// the isometric line relative to the up vector (0,1). Appends the start flag, then the end
        /// flag, to mPowerLinesOccluded.
        /// </summary>
        private void CalcOcclusion(Vector2 start, Vector2 end, Vector2 centerTarget, Vector2 centerSource)
        {
            this.mLineNormal.x = end.x - start.x;
            this.mLineNormal.y = end.y - start.y;
            this.mLineNormal.Normalize();
            bool val;
            // Vector3.Dot receives the Vector2 arguments with a z of zero, so the result is the y
            // component of the unit direction.
            float nDot = Vector3.Dot(this.mLineNormal, this.mUpVec);
            // Horizontal line. If an endpoint lies level with its building's centre, occlusion
            // depends on which side of the centre it sits. Otherwise an endpoint at or below its
            // centre is occluded.
            if (Mathf.Abs(nDot) < 0.001F)
            {
                if ((Mathf.Abs(end.y - centerTarget.y) < 0.001F) || (Mathf.Abs(start.y - centerSource.y) < 0.001F))
                {
                    val = start.x < centerSource.x;
                    this.mPowerLinesOccluded.Add(val);
                    val = end.x > centerTarget.x;
                    this.mPowerLinesOccluded.Add(val);
                }
                else
                {
                    val = start.y <= centerSource.y;
                    this.mPowerLinesOccluded.Add(val);
                    val = end.y <= centerTarget.y;
                    this.mPowerLinesOccluded.Add(val);
                }
            }
            else
            {
                // Any other slope occludes exactly one end. When y rises from start to end, nDot
                // is positive, so the start stays plain and the flipped direction marks the end as
                // occluded. A falling line gives the reverse.
                val = nDot < 0F;
                this.mPowerLinesOccluded.Add(val);
                this.mLineNormal.x *= -1F;
                this.mLineNormal.y *= -1F;
                val = Vector2.Dot(this.mLineNormal, this.mUpVec) < 0F;
                this.mPowerLinesOccluded.Add(val);
            }
        }

        /// <summary>
        /// Per-frame driver. It runs a pending rebuild with the given lists, then, once all
        /// templates are in, places and animates the shapes of every link.
        /// </summary>
        public void Update(List<Module> buildingList, List<BonusNode> bonusNodeList, float dt)
        {
            if (this.mShouldRefreshPowerLines)
            {
                this.DoRefreshPowerLines(buildingList, bonusNodeList);
                this.mShouldRefreshPowerLines = false;
            }
            if (this.mLoadingCount > 0)
            {
                return;
            }
            // The occluded line template's YOffset lifts every point. Reading it is valid only
            // after loading has finished, hence the check above.
            float offsetUp = this.mPowerLineOccludedShapeTemplate.Descr.YOffset;
            int n = this.mPowerLines.Count;
            // Each link uses points i and i+1 and the shapes at the same indices. Its line is
            // drawn as two halves that meet at the midpoint.
            for (int i = 0; i < n; i += 2)
            {
                this.mStart.x = this.mPowerLines[i].x;
                this.mStart.y = this.mPowerLines[i].y;
                this.mEnd.x = this.mPowerLines[i + 1].x;
                this.mEnd.y = this.mPowerLines[i + 1].y;
                this.mStart.y += offsetUp;
                this.mEnd.y += offsetUp;
                this.mCenter.x = (this.mStart.x + this.mEnd.x) * 0.5F;
                this.mCenter.y = (this.mStart.y + this.mEnd.y) * 0.5F;
                GfxShape lnSrc = this.mPowerLineShapes[i];
                // Each half is set up the same way every frame: UV settings first, then an
                // animation step by dt, then its segment between an endpoint and the midpoint.
                lnSrc.UVScaleOffset(0.5F, 1F, 0F, 0F);
                lnSrc.Update(dt);
                lnSrc.SetLine(this.mStart.x, this.mStart.y, this.mCenter.x, this.mCenter.y);
                GfxShape lnDst = this.mPowerLineShapes[i + 1];
                lnDst.UVScaleOffset(1F, 1F, 0.5F, 0F);
                lnDst.Update(dt);
                lnDst.SetLine(this.mCenter.x, this.mCenter.y, this.mEnd.x, this.mEnd.y);
                GfxShape connSrc = this.mPowerLineConnectionShapes[i];
                GfxShape connDst = this.mPowerLineConnectionShapes[i + 1];
                // Each connection marker spans 16 either way in x and y around its endpoint. For
                // example, a start at (100,40) gives a span from (84,24) to (116,56).
                const float s = 16F;
                connSrc.Update(dt);
                connDst.Update(dt);
                connSrc.SetLine(this.mStart.x -s, this.mStart.y -s, this.mStart.x + s, this.mStart.y + s);
                connDst.SetLine(this.mEnd.x -s, this.mEnd.y -s, this.mEnd.x + s, this.mEnd.y + s);
                // Pulses run only once the countdown at the even index has fallen to zero or
                // below. It keeps decreasing while the pulse plays.
                if (this.mPowerLinePulseShapeTimes[i] <= 0F)
                {
                    GfxShape pluseSrc = this.mPowerLinePulseShapes[i];
                    pluseSrc.UVScaleOffset(0.5F, 1F, 0F, 0F);
                    // Only the first pulse half's Update result decides when the pulse is over.
                    // Both halves then hide and rewind, and the countdown restarts at a random
                    // wait between mPulseMinTime and mPulseMaxTime (4 to 8 by default).
                    bool end = pluseSrc.Update(dt);
                    if (end)
                    {
                        pluseSrc.Visible = false;
                        pluseSrc.ResetAnim();
                        this.mPowerLinePulseShapeTimes[i] = Mathf.Lerp(this.mPulseMinTime, this.mPulseMaxTime, UnityEngine.Random.value);
                    }
                    else
                    {
                        pluseSrc.Visible = true;
                    }
                    // The pulse travels the opposite way to the line halves: from the end to the
                    // midpoint, then from the midpoint to the start.
                    pluseSrc.SetLine(this.mEnd.x, this.mEnd.y, this.mCenter.x, this.mCenter.y);
                    GfxShape pluseDst = this.mPowerLinePulseShapes[i + 1];
                    pluseDst.UVScaleOffset(1F, 1F, 0.5F, 0F);
                    pluseDst.Update(dt);
                    pluseDst.SetLine(this.mCenter.x, this.mCenter.y, this.mStart.x, this.mStart.y);
                    if (end)
                    {
                        pluseDst.Visible = false;
                        pluseDst.ResetAnim();
                        // The odd entry is only written here; the countdown itself lives at index
                        // i.
                        this.mPowerLinePulseShapeTimes[i + 1] = 0F;
                    }
                    else
                    {
                        pluseDst.Visible = true;
                    }
                }
                // Decremented every frame, so after a reset to, say, 6, the next pulse starts
                // after 6 units of dt have accumulated.
                this.mPowerLinePulseShapeTimes[i] -= dt;
            }
        }

        /// <summary>
        /// Links outNode to every other node in the list that lies within mPoweredDistance,
        /// recording the distance, whether the gap is diagonal, and how obstacles block it. Links
        /// are one-way, from outNode to each neighbour, and are prepended to outNode.Neighbours.
        /// </summary>
        private void AddNeighbours(PowerGridNode outNode, PowerGridNode nodes, List<PowerGridObstacle> obstacles)
        {
            int n = obstacles.Count;
            for (PowerGridNode node = nodes; node != null; node = node.Next)
            {
                if (outNode != node)
                {
                    Rect a = outNode.Area;
                    Rect b = node.Area;
                    // Gap in cells along x, counting the step into the next cell: touching rects
                    // give 1, one empty column gives 2, and overlapping columns give zero or less.
                    // For example, a at x 0 with width 2 and b at x 3 with width 2 give max(0-4,
                    // 3-1) = 2.
                    float dx = Mathf.Max(a.x - ((b.x + b.width) - 1F), b.x - ((a.x + a.width) - 1F));
                    float dy = Mathf.Max(a.y - ((b.y + b.height) - 1F), b.y - ((a.y + a.height) - 1F));
                    // Negative gaps count as zero and the sum is rounded, so this is a Manhattan
                    // step count. A corner-to-corner touch counts as 2.
                    int dist = ((int) ((Mathf.Max(0F, dx) + Mathf.Max(0F, dy)) + 0.5F));
                    if (dist <= this.mPoweredDistance)
                    {
                        // Diagonal means the two rects share neither a column nor a row.
                        bool diagonal = (dx > global::Game.Entity.Base.PowerGrid.EPSILON) && (dy > global::Game.Entity.Base.PowerGrid.EPSILON);
                        PowerGridLink.BlockedTypes blocked = PowerGridLink.BlockedTypes.NotBlocked;
                        int count = 0;
                        if (diagonal)
                        {
                            float x0;
                            float x1;
                            float y0;
                            float y1;
                            // Picks the centres of the two cells that flank a's corner facing b,
                            // one next to each outer edge of that corner cell. Obstacles sit at
                            // cell centres, so their positions are matched exactly.
                            if (b.x > a.x)
                            {
                                if (b.y < a.y)
                                {
                                    x0 = (a.x + a.width) - 0.5F;
                                    x1 = (a.x + a.width) + 0.5F;
                                    y0 = a.y - 0.5F;
                                    y1 = a.y + 0.5F;
                                }
                                else
                                {
                                    x0 = (a.x + a.width) + 0.5F;
                                    x1 = (a.x + a.width) - 0.5F;
                                    y0 = (a.y + a.height) - 0.5F;
                                    y1 = (a.y + a.height) + 0.5F;
                                }
                            }
                            else if (b.y < a.y)
                            {
                                x0 = a.x - 0.5F;
                                x1 = a.x + 0.5F;
                                y0 = a.y + 0.5F;
                                y1 = a.y - 0.5F;
                            }
                            else
                            {
                                x0 = a.x + 0.5F;
                                x1 = a.x - 0.5F;
                                y0 = (a.y + a.height) + 0.5F;
                                y1 = (a.y + a.height) - 0.5F;
                            }
                            // A diagonal link is blocked only when both flanking cells hold an
                            // obstacle, and then always as NoConnection, whatever the obstacle
                            // types. A single obstacle leaves the link open.
                            blocked = PowerGridLink.BlockedTypes.Max;
                            for (int i = 0; i < n; i++)
                            {
                                PowerGridObstacle o = obstacles[i];
                                if ((Mathf.Abs(o.x - x0) < global::Game.Entity.Base.PowerGrid.EPSILON) && (Mathf.Abs(o.y - y0) < global::Game.Entity.Base.PowerGrid.EPSILON) || (Mathf.Abs(o.x - x1) < global::Game.Entity.Base.PowerGrid.EPSILON) && (Mathf.Abs(o.y - y1) < global::Game.Entity.Base.PowerGrid.EPSILON))
                                {
                                    blocked = PowerGridLink.BlockedTypes.NoConnection;
                                    if (++count == 2)
                                    {
                                        break;
                                    }
                                }
                            }
                            if (count != 2)
                            {
                                blocked = PowerGridLink.BlockedTypes.NotBlocked;
                            }
                        }
                        else if (dx > global::Game.Entity.Base.PowerGrid.EPSILON)
                        {
                            // Side-by-side rects: c is the number of shared rows. An obstacle
                            // counts when its centre lies in a shared row strictly between a.x and
                            // b.x. For example, two rects sharing 2 rows with one minefield
                            // between them count 1 of 2, so the link stays NotBlocked.
                            float y0 = Mathf.Max(a.y, b.y);
                            float y1 = Mathf.Min(a.y + a.height, b.y + b.height);
                            float c = y1 - y0;
                            blocked = PowerGridLink.BlockedTypes.Max;
                            for (int i = 0; i < n; i++)
                            {
                                PowerGridObstacle o = obstacles[i];
                                if (o.y > y0 && o.y < y1)
                                {
                                    if ((o.x > a.x && o.x < b.x) || (o.x > b.x && o.x < a.x))
                                    {
                                        // The link takes the lowest-valued BlockType among the
                                        // counted obstacles, starting from Max.
                                        blocked = (PowerGridLink.BlockedTypes)Mathf.Min((int)blocked, (int)o.BlockType);
                                        if (++count == c)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                            // Fewer counted obstacles than shared rows leaves a way through, so
                            // the link is NotBlocked.
                            if (count != c)
                            {
                                blocked = PowerGridLink.BlockedTypes.NotBlocked;
                            }
                        }
                        else if (dy > global::Game.Entity.Base.PowerGrid.EPSILON)
                        {
                            // The same test turned by ninety degrees, for rects one above the
                            // other, with c as the number of shared columns.
                            float x0 = Mathf.Max(a.x, b.x);
                            float x1 = Mathf.Min(a.x + a.width, b.x + b.width);
                            float c = x1 - x0;
                            blocked = PowerGridLink.BlockedTypes.Max;
                            for (int i = 0; i < n; i++)
                            {
                                PowerGridObstacle o = obstacles[i];
                                if (o.x > x0 && o.x < x1)
                                {
                                    if ((o.y > a.y && o.y < b.y) || (o.y > b.y && o.y < a.y))
                                    {
                                        blocked = (PowerGridLink.BlockedTypes)Mathf.Min((int)blocked, (int)o.BlockType);
                                        if (++count == c)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                            if (count != c)
                            {
                                blocked = PowerGridLink.BlockedTypes.NotBlocked;
                            }
                        }
                        // Every link within range is added, blocked or not. GeneratePaths counts
                        // blocked links against a path and draws lines only for NotBlocked ones.
                        PowerGridLink link = new PowerGridLink(node, dist, diagonal, blocked);
                        outNode.Neighbours = link.InsertBefore(outNode.Neighbours);
                    }
                }
            }
        }

        /// <summary>
        /// Compares the best cost found so far (the lhs values) with the cost just written into
        /// rhsNode. The order is blocked links, then air links, then diagonal air links, then
        /// direct links, with fewer being better. For example, a best of (0,2,0,1) against a node
        /// at (0,1,0,3) gives GREATER, because air links decide before direct links are compared.
        /// </summary>
        private int PathLessThan(int lhsDirectLinks, int lhsAirLinks, int lhsDiagonalAirLinks, int lhsBlockedLinks, PowerGridNode rhsNode)
        {
            if (lhsBlockedLinks < rhsNode.BlockedLinks)
            {
                return global::Game.Entity.Base.PowerGrid.DISTANCE_LESS;
            }
            if (lhsBlockedLinks == rhsNode.BlockedLinks)
            {
                if (lhsAirLinks < rhsNode.AirLinks)
                {
                    return global::Game.Entity.Base.PowerGrid.DISTANCE_LESS;
                }
                if (lhsAirLinks == rhsNode.AirLinks)
                {
                    if (lhsDiagonalAirLinks < rhsNode.DiagonalAirLinks)
                    {
                        return global::Game.Entity.Base.PowerGrid.DISTANCE_LESS;
                    }
                    if (lhsDiagonalAirLinks == rhsNode.DiagonalAirLinks)
                    {
                        if (lhsDirectLinks < rhsNode.DirectLinks)
                        {
                            return global::Game.Entity.Base.PowerGrid.DISTANCE_LESS;
                        }
                        if (lhsDirectLinks == rhsNode.DirectLinks)
                        {
                            return global::Game.Entity.Base.PowerGrid.DISTANCE_EQUAL;
                        }
                    }
                }
            }
            return global::Game.Entity.Base.PowerGrid.DISTANCE_GREATER;
        }

        /// <summary>
        /// Sorts an offset from the centre into four quadrants for an angular order. Quadrant 0 has
        /// y above zero and x not negative; 1 has x above zero and y not above zero; 2 has y below
        /// zero and x not above zero. Quadrant 3 takes the rest, including the origin, all within
        /// EPSILON.
        /// </summary>
        private int QuadrantFloat(Vector2 pos)
        {
            if (pos.x >= -global::Game.Entity.Base.PowerGrid.EPSILON && pos.y > global::Game.Entity.Base.PowerGrid.EPSILON)
            {
                return 0;
            }
            if (pos.x > global::Game.Entity.Base.PowerGrid.EPSILON && pos.y <= global::Game.Entity.Base.PowerGrid.EPSILON)
            {
                return 1;
            }
            if (pos.x <= global::Game.Entity.Base.PowerGrid.EPSILON && pos.y < -global::Game.Entity.Base.PowerGrid.EPSILON)
            {
                return 2;
            }
            return 3;
        }

        /// <summary>
        /// Orders two points by angle around centre: first by quadrant, then within a quadrant by
        /// the coordinate that advances through it. For example, with centre (0,0), the point (0,2)
        /// comes before (1,1) in quadrant 0 because it has the larger y. Used to break ties between
        /// equal-cost parents and between candidate endpoints.
        /// </summary>
        private bool QuadrantLessThan(Vector2 lhs, Vector2 rhs, Vector2 centre)
        {
            Vector2 l = lhs - centre;
            Vector2 r = rhs - centre;
            int lQ = this.QuadrantFloat(l);
            int rQ = this.QuadrantFloat(r);
            if (lQ == rQ)
            {
                float dx = l.x - r.x;
                float dy = l.y - r.y;
                switch (lQ)
                {
                    case 0:
                        return (dy > global::Game.Entity.Base.PowerGrid.EPSILON) || (dy > -global::Game.Entity.Base.PowerGrid.EPSILON && dx > global::Game.Entity.Base.PowerGrid.EPSILON);

                    case 1:
                        return (dx > global::Game.Entity.Base.PowerGrid.EPSILON) || (dx > -global::Game.Entity.Base.PowerGrid.EPSILON && dy < -global::Game.Entity.Base.PowerGrid.EPSILON);

                    case 2:
                        return (dy < -global::Game.Entity.Base.PowerGrid.EPSILON) || (dy < global::Game.Entity.Base.PowerGrid.EPSILON && dx < -global::Game.Entity.Base.PowerGrid.EPSILON);

                    default:
                        return (dx < -global::Game.Entity.Base.PowerGrid.EPSILON) || (dx < global::Game.Entity.Base.PowerGrid.EPSILON && dy > global::Game.Entity.Base.PowerGrid.EPSILON);
                }
            }
            // The wrap from quadrant 3 to quadrant 0 is handled before the plain index comparison,
            // so 3 comes just before 0 and 0 comes after 3.
            if (lQ == 3 && rQ == 0)
            {
                return true;
            }
            if (lQ == 0 && rQ == 3)
            {
                return false;
            }
            return lQ < rQ;
        }

        /// <summary>
        /// Prefers an endpoint that does not touch an obstacle cell. A point within 0.51 of an
        /// obstacle centre on both axes, which means it lies on an edge of that cell, loses. The
        /// first obstacle in list order that touches either point decides; if none does, the
        /// angular order around centre decides.
        /// </summary>
        private bool ConnectionLessThan(Vector2 lhs, Vector2 rhs, List<PowerGridObstacle> obstacles, Vector2 centre)
        {
            int n = obstacles.Count;
            for (int i = 0; i < n; i++)
            {
                PowerGridObstacle o = obstacles[i];
                if ((Mathf.Abs(o.x - lhs.x) < 0.51F) && (Mathf.Abs(o.y - lhs.y) < 0.51F))
                {
                    return false;
                }
                if ((Mathf.Abs(o.x - rhs.x) < 0.51F) && (Mathf.Abs(o.y - rhs.y) < 0.51F))
                {
                    return true;
                }
            }
            return this.QuadrantLessThan(lhs, rhs, centre);
        }

        private void AddPowerArm(Module source, Module target)
        {
        }

        /// <summary>
        /// Chooses the pair of facing edge points where a line between source and target starts and
        /// ends. It converts them to isometric screen space, appends them to mPowerLines and
        /// creates the matching shapes. Coordinates stay in grid cells until they are scaled by
        /// TileSize.
        /// </summary>
        private void AddPowerLine(Rect source, Rect target, List<PowerGridObstacle> obstacles, Vector2 centre)
        {
            Vector2 oa = Vector2.zero;
            Vector2 ob = Vector2.zero;
            Vector2 a = Vector2.zero;
            // Overlap of the two rects on each axis. A positive extent on x or y means the rects
            // face each other across a gap along the other axis.
            float x0 = Mathf.Max(source.x, target.x);
            float x1 = Mathf.Min(source.x + source.width, target.x + target.width);
            float y0 = Mathf.Max(source.y, target.y);
            float y1 = Mathf.Min(source.y + source.height, target.y + target.height);
            if ((x1 - x0) > global::Game.Entity.Base.PowerGrid.EPSILON)
            {
                float y, ys;
                // y is source's edge facing target and ys is target's facing edge. If source.y is
                // the larger of the two starts, source lies on the higher-y side, so its low edge
                // faces target.
                if (source.y == y0)
                {
                    y = y0;
                    ys = y1;
                }
                else
                {
                    y = y1;
                    ys = y0;
                }
                bool first = true;
                // Candidates are the midpoints of the shared columns on source's edge: x0+0.5,
                // x0+1.5 and so on. The first candidate is taken, then any later one that
                // ConnectionLessThan prefers, and the line runs straight across to the same x on
                // target.
                for (float x = x0 + 0.5F; x < x1; x++)
                {
                    a = new Vector2(x, y);
                    if (first || this.ConnectionLessThan(a, oa, obstacles, centre))
                    {
                        first = false;
                        oa = a;
                        ob = new Vector2(x, ys);
                    }
                }
            }
            else if ((y1 - y0) > global::Game.Entity.Base.PowerGrid.EPSILON)
            {
                // For example, source (0,0,2,2) and target (3,0,2,2) give an x overlap of -1, with
                // y0 = 0 and y1 = 2. source.x is not x0, so x is 2 and xs is 3, and the candidates
                // y = 0.5 and y = 1.5 give lines from (2,y) to (3,y).
                float x, xs;
                if (source.x == x0)
                {
                    x = x0;
                    xs = x1;
                }
                else
                {
                    x = x1;
                    xs = x0;
                }
                bool first = true;
                for (float y = y0 + 0.5F; y < y1; y++)
                {
                    a = new Vector2(x, y);
                    if (first || this.ConnectionLessThan(a, oa, obstacles, centre))
                    {
                        first = false;
                        oa = a;
                        ob = new Vector2(xs, y);
                    }
                }
            }
            else
            {
                // Corner case. The line leaves through one of the two outer edges of source's
                // corner cell nearest target, chosen by ConnectionLessThan, and enters target's
                // nearest corner cell through the edge of the other orientation.
                if (source.x == x0)
                {
                    if (source.y == y0)
                    {
                        Vector2 a1 = new Vector2(x0 + 0.5F, y0);
                        Vector2 a2 = new Vector2(x0, y0 + 0.5F);
                        if (this.ConnectionLessThan(a1, a2, obstacles, centre))
                        {
                            oa = a1;
                            ob = new Vector2(x1, y1 - 0.5F);
                        }
                        else
                        {
                            oa = a2;
                            ob = new Vector2(x1 - 0.5F, y1);
                        }
                    }
                    else
                    {
                        Vector2 a1 = new Vector2(x0 + 0.5F, y1);
                        Vector2 a2 = new Vector2(x0, y1 - 0.5F);
                        if (this.ConnectionLessThan(a1, a2, obstacles, centre))
                        {
                            oa = a1;
                            ob = new Vector2(x1, y0 + 0.5F);
                        }
                        else
                        {
                            oa = a2;
                            ob = new Vector2(x1 - 0.5F, y0);
                        }
                    }
                }
                else if (source.y == y0)
                {
                    Vector2 a1 = new Vector2(x1 - 0.5F, y0);
                    Vector2 a2 = new Vector2(x1, y0 + 0.5F);
                    if (this.ConnectionLessThan(a1, a2, obstacles, centre))
                    {
                        oa = a1;
                        ob = new Vector2(x0, y1 - 0.5F);
                    }
                    else
                    {
                        oa = a2;
                        ob = new Vector2(x0 + 0.5F, y1);
                    }
                }
                else
                {
                    Vector2 a1 = new Vector2(x1 - 0.5F, y1);
                    Vector2 a2 = new Vector2(x1, y1 - 0.5F);
                    if (this.ConnectionLessThan(a1, a2, obstacles, centre))
                    {
                        oa = a1;
                        ob = new Vector2(x0, y0 + 0.5F);
                    }
                    else
                    {
                        oa = a2;
                        ob = new Vector2(x0 + 0.5F, y0);
                    }
                }
            }
            // Converts grid to world by TileSize, then to isometric. The endpoints are appended
            // before AddLineGfx is called, so points and shapes stay index-aligned.
            Vector2 a_postmult_0004 = this.mIso.cartToIso(oa * this.mIso.TileSize);
            Vector2 b_postmult_0004 = this.mIso.cartToIso(ob * this.mIso.TileSize);
            this.mPowerLines.Add(a_postmult_0004);
            this.mPowerLines.Add(b_postmult_0004);
            // The building centres go through the same conversion, so CalcOcclusion compares like
            // with like.
            this.mCenterTarget.x = target.center.x * this.mIso.TileSize;
            this.mCenterTarget.y = target.center.y * this.mIso.TileSize;
            this.mCenterSource.x = source.center.x * this.mIso.TileSize;
            this.mCenterSource.y = source.center.y * this.mIso.TileSize;
            this.mCenterTarget = this.mIso.cartToIso(this.mCenterTarget);
            this.mCenterSource = this.mIso.cartToIso(this.mCenterSource);
            this.AddLineGfx(a_postmult_0004, b_postmult_0004, this.mCenterTarget, this.mCenterSource);
        }

        /// <summary>
        /// Grows the power tree from the source list over the neighbour links, in rounds. Each
        /// round finds the lowest cost, as PathLessThan ranks it, of reaching any unpowered node
        /// from a powered one. Every node tied at that cost leaves the unpowered list, gets its
        /// line drawn and becomes a source for the next round. It stops when no unpowered node is
        /// left, when none is reachable, or when there are no sources.
        /// </summary>
        private void GeneratePaths(PowerGridNode outPowerSources, PowerGridNode outNodes, List<PowerGridObstacle> obstacles, Vector2 centre)
        {
            // Starts the new link set; ClearLineGfx has already snapshotted the old points.
            this.mPowerLines.Clear();
            PowerGridNode sources = outPowerSources;
            PowerGridNode nodes = outNodes;
            while (nodes != null)
            {
                // With no sources but nodes remaining, nothing more can be powered; this is logged
                // and the loop ends.
                if (sources == null)
                {
                    global::Game.Entity.Base.PowerGrid.log.Error("Error: Failed to power some buildings that should be connected");
                    break;
                }
                PowerGridNode path = null;
                PowerGridLink pathNeighbour = null;
                PowerGridNode pathEnd = null;
                PowerGridNode n = null;
                // Best cost so far in this round. It starts at the maximum, so the first neighbour
                // seen always wins.
                int directLinks = System.Int32.MaxValue;
                int airLinks = System.Int32.MaxValue;
                int diagonalAirLinks = System.Int32.MaxValue;
                int blockedLinks = System.Int32.MaxValue;
                for (path = sources; path != null; path = path.Next)
                {
                    for (pathNeighbour = path.Neighbours; pathNeighbour != null; pathNeighbour = pathNeighbour.Next)
                    {
                        n = pathNeighbour.Node;
                        // The neighbour's cost is the source's cost plus this link's cost. A
                        // distance-1 link adds a direct link, every extra step adds an air link
                        // (counted again as diagonal for diagonal links), and a blocked link adds
                        // one. These fields are overwritten even when n loses, which is why the
                        // winners are given the stored best values again below.
                        n.DirectLinks = path.DirectLinks + (pathNeighbour.Distance == 1 ? 1 : 0);
                        n.AirLinks = path.AirLinks + pathNeighbour.Distance - 1;
                        n.DiagonalAirLinks = path.DiagonalAirLinks + (pathNeighbour.Diagonal ? pathNeighbour.Distance - 1 : 0);
                        n.BlockedLinks = path.BlockedLinks + (pathNeighbour.Blocked == PowerGridLink.BlockedTypes.NotBlocked ? 0 : 1);
                        int cmp = this.PathLessThan(directLinks, airLinks, diagonalAirLinks, blockedLinks, n);
                        if (cmp == global::Game.Entity.Base.PowerGrid.DISTANCE_GREATER)
                        {
                            // A strictly cheaper node replaces the current group of tied winners.
                            // The circular group is opened and prepended back onto the unpowered
                            // list, with its parents cleared.
                            if (pathEnd != null)
                            {
                                pathEnd.Prev.Next = nodes;
                                if (nodes != null)
                                {
                                    nodes.Prev = pathEnd.Prev;
                                }
                                pathEnd.Prev = null;
                                PowerGridNode detached = pathEnd;
                                while (detached != nodes)
                                {
                                    detached.Parent = null;
                                    detached = detached.Next;
                                }
                                nodes = pathEnd;
                            }
                            // When n is the head of the list, unlinking it means the head must be
                            // updated to what Remove returns.
                            if (n == nodes)
                            {
                                nodes = n.Remove();
                            }
                            else
                            {
                                n.Remove();
                            }
                            // n becomes a one-node circular list, which later ties join after
                            // pathEnd.
                            n.Next = n.Prev = pathEnd = n;
                            directLinks = n.DirectLinks;
                            airLinks = n.AirLinks;
                            diagonalAirLinks = n.DiagonalAirLinks;
                            blockedLinks = n.BlockedLinks;
                            if (n.Parent == null)
                            {
                                n.Parent = path;
                            }
                            else
                            {
                                global::Game.Entity.Base.PowerGrid.log.Error("Error: Node should not have a parent at this time");
                            }
                        }
                        else if (cmp == global::Game.Entity.Base.PowerGrid.DISTANCE_EQUAL)
                        {
                            // On a tie for a node already in the group, the parent becomes the
                            // source whose centre comes first in angular order around centre.
                            if (n.Parent != null)
                            {
                                if (this.QuadrantLessThan(path.Area.center, n.Parent.Area.center, centre))
                                {
                                    n.Parent = path;
                                }
                            }
                            else
                            {
                                // A tied node not yet in the group is taken off the unpowered list
                                // and spliced in right after pathEnd.
                                if (n == nodes)
                                {
                                    nodes = n.Remove();
                                }
                                else
                                {
                                    n.Remove();
                                }
                                PowerGridNode after = pathEnd;
                                PowerGridNode before = pathEnd.Next;
                                after.Next = n;
                                before.Prev = n;
                                n.Next = before;
                                n.Prev = after;
                                n.Parent = path;
                            }
                        }
                    }
                }
                // No neighbour of any source was found, so the remaining nodes stay unpowered.
                if (pathEnd != null)
                {
                    // For each new node, every source drops its link to that node, so the node is
                    // not considered again. Only the parent's link draws a line, and only across a
                    // gap (distance above 1) that no obstacle blocks. Buildings that touch are
                    // linked without a line.
                    PowerGridNode powerTo = pathEnd.BreakBefore();
                    while (powerTo != null)
                    {
                        for (path = sources; path != null; path = path.Next)
                        {
                            PowerGridLink prevNeighbour = null;
                            for (pathNeighbour = path.Neighbours; pathNeighbour != null; )
                            {
                                if (pathNeighbour.Node == powerTo)
                                {
                                    if (path == powerTo.Parent && pathNeighbour.Distance > 1)
                                    {
                                        if (pathNeighbour.Blocked == PowerGridLink.BlockedTypes.NotBlocked)
                                        {
                                            this.AddPowerLine(path.Area, powerTo.Area, obstacles, centre);
                                        }
                                        else if (pathNeighbour.Blocked == PowerGridLink.BlockedTypes.BlockedPowerArm)
                                        {
                                            this.AddPowerArm(path.Building, powerTo.Building);
                                        }
                                    }
                                    if (pathNeighbour == path.Neighbours)
                                    {
                                        path.Neighbours = pathNeighbour.Remove(prevNeighbour);
                                    }
                                    else
                                    {
                                        pathNeighbour.Remove(prevNeighbour);
                                    }
                                    // Setting this to null ends the scan after the first link to
                                    // powerTo.
                                    pathNeighbour = null;
                                }
                                else
                                {
                                    prevNeighbour = pathNeighbour;
                                    pathNeighbour = pathNeighbour.Next;
                                }
                            }
                        }
                        powerTo = powerTo.Next;
                    }
                    // Second pass: the winners take the round's best cost, gain links to the nodes
                    // that are still unpowered, and join the sources. Next is saved first because
                    // InsertBefore relinks the node.
                    powerTo = pathEnd;
                    while (powerTo != null)
                    {
                        n = powerTo.Next;
                        powerTo.DirectLinks = directLinks;
                        powerTo.AirLinks = airLinks;
                        powerTo.DiagonalAirLinks = diagonalAirLinks;
                        powerTo.BlockedLinks = blockedLinks;
                        this.AddNeighbours(powerTo, nodes, obstacles);
                        sources = powerTo.InsertBefore(sources);
                        powerTo = n;
                    }
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Rebuilds the network from scratch from the current lists, ending in GeneratePaths, which
        /// refills mPowerLines and the shapes.
        /// </summary>
        private void DoRefreshPowerLines(List<Module> buildingList, List<BonusNode> bonusNodeList)
        {
            // Must run before GeneratePaths clears mPowerLines, because it snapshots the old links
            // for the animation carry-over.
            this.ClearLineGfx();
            List<PowerGridObstacle> obstacles = new List<PowerGridObstacle>();
            PowerGridNode powerSources = null;
            PowerGridNode nonVitalBuildings = null;
            Vector2 outpostCenter = new Vector2(0F, 0F);
            int n = buildingList.Count;
            for (int i = 0; i < n; i++)
            {
                Module bd = buildingList[i];
                if (bd != null)
                {
                    // Only powered buildings that are not moving take part.
                    if (bd.IsPowered && !bd.IsMoving)
                    {
                        // A category that is missing or not a string yields null, and the building
                        // is then treated as an ordinary one to power.
                        string type = bd.CurrentContext["type.category"] as String;
                        // Minefields become single-cell NoConnection obstacles at their cell
                        // centre instead of nodes.
                        if (type == "minefield")
                        {
                            obstacles.Add(new PowerGridObstacle(bd.GridPos.x + 0.5F, bd.GridPos.y + 0.5F, PowerGridLink.BlockedTypes.NoConnection));
                        }
                        else
                        {
                            PowerGridNode n2 = new PowerGridNode(new Rect(bd.GridPos.x, bd.GridPos.y, bd.GridSize.x, bd.GridSize.y));
                            n2.Building = bd;
                            // Outposts and secondary outposts are the initial sources. If there
                            // are several outposts, the last one in the list sets the centre for
                            // angular tie-breaks; with none, the centre stays (0,0).
                            if (type == "outpost")
                            {
                                outpostCenter = n2.Area.center;
                                powerSources = n2.InsertBefore(powerSources);
                            }
                            else if (type == "secondaryoutpost")
                            {
                                powerSources = n2.InsertBefore(powerSources);
                            }
                            else
                            {
                                // Nodes are prepended, so each list runs in reverse building
                                // order.
                                nonVitalBuildings = n2.InsertBefore(nonVitalBuildings);
                            }
                        }
                    }
                }
            }
            n = bonusNodeList.Count;
            for (int i = 0; i < n; i++)
            {
                BonusNode bn = bonusNodeList[i];
                // Bonus nodes become BlockedPowerArm obstacles at their cell centres.
                obstacles.Add(new PowerGridObstacle(bn.GridPos.x + 0.5F, bn.GridPos.y + 0.5F, PowerGridLink.BlockedTypes.BlockedPowerArm));
            }
            // Sources link only to unpowered buildings at first; links among unpowered buildings
            // are added as those buildings become powered.
            for (PowerGridNode node = powerSources; node != null; node = node.Next)
            {
                this.AddNeighbours(node, nonVitalBuildings, obstacles);
            }
            this.GeneratePaths(powerSources, nonVitalBuildings, obstacles, outpostCenter);
        }
    }
}
