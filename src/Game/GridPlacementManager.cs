/*
 * Builds a 20x20 map of the base grid to choose where a new module goes. Init fills it in a fixed
 * order: fresh cells, then the footprints and power reach of the existing modules, then asteroids
 * and their neighbours, then lists of empty powered cells sorted by what surrounds them.
 * SelectTutorialUnpoweredLocation and RandomallyDetermineCell only read those lists and cells, so
 * they give results only after Init and before Dispose.
 */
using Game.Entity.Base;
using Logger = Lib.Core.Logging.Logger;
using Log = Lib.Core.Logging.Log;
using Lib;
using Lib.Core.Logging;
using Lib.Core.Math;
using System.Collections.Generic;
using UnityEngine;

namespace Game
{
    /*
     * This class manages the grid-based placement of a module in the players base
     * 
     * The grid is analogous to the 20x20 inner region of the city
     * 
     * Grid cells are always valid (will never report an out of bounds exception)
     * and cells can also be invalid (from the point of view of the player)
     * 
     * Each cell (GridCell) stores information about power and asteroids around it to help the player
     */
    public class GridPlacementManager : Lib.Core.Process.Disposable
    {
        private static Logger log = Log.GetLoggerForClass(typeof(GridPlacementManager));

        #region Members

        private const int GRID_SIZE = 20;
        /// <summary>
        /// Indexed [column, row], which is [x, y]; all 400 cells are created by InitGridCells and
        /// the array is dropped by Dispose.
        /// </summary>
        private GridCell[,] mPowerMap = new GridCell[GRID_SIZE, GRID_SIZE];

        /// <summary>
        /// Both lists are kept by reference and read only during Init, so changes made to them
        /// before Init are seen.
        /// </summary>
        private List<Module> mModuleList;
        private List<BonusNode> mAsteroidList;

        /// <summary>
        /// True only when the module being placed has Kind "Production"; it lets
        /// RandomallyDetermineCell prefer cells next to asteroids.
        /// </summary>
        private bool mIsResourceMod;
        
        // derived lists based on the given module, most of these lists are probably only useful for the tutorial
        private List<Vec2> mPoweredCells;
        /// <summary>
        /// Each is a subset of mPoweredCells: mining cells touch an asteroid, linking cells are in
        /// reach of an unpowered module, and linking-mining cells are both.
        /// </summary>
        private List<Vec2> mPoweredMiningCells;
        private List<Vec2> mPoweredLinkingCells;
        private List<Vec2> mPoweredLinkingMiningCells;

        #endregion

        #region Public Interface

        /// <summary>
        /// Only stores inputs and creates empty lists; the grid itself is left unfilled until Init
        /// runs.
        /// </summary>
        public GridPlacementManager(List<Module> modList, List<BonusNode> asteroidList, Module module)
        {
            mModuleList = modList;
            mAsteroidList = asteroidList;

            mPoweredCells = new List<Vec2>();
            mPoweredMiningCells = new List<Vec2>();
            mPoweredLinkingCells = new List<Vec2>();
            mPoweredLinkingMiningCells = new List<Vec2>();

            string moduleKind = module.ModuleControl.Kind;
            mIsResourceMod = moduleKind == "Production";
        }

        /// <summary>
        /// The order matters: PopulateCellLists reads the empty, powered, asteroidNeighbour and
        /// unpoweredModuleNeighbour flags, so it must run after every step that sets them. Calling
        /// Init twice would add every cell to the lists again.
        /// </summary>
        public void Init()
        {
            InitGridCells();

            PopulateGridWithCurrentModules();

            AddAsteroidsToGrid();

            PopulateCellLists();
        }

        /// <summary>
        /// After this the lists and the map are null, so any further call into this object throws
        /// NullReferenceException.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            mPoweredLinkingMiningCells.Clear();
            mPoweredCells.Clear();
            mPoweredLinkingCells.Clear();
            mPoweredMiningCells.Clear();
            mPoweredCells = null;
            mPoweredLinkingCells = null;
            mPoweredLinkingMiningCells = null;
            mPoweredMiningCells = null;
            mPowerMap = null;
        }

        #endregion


        #region Intitial Setup Functions

        /// <summary>
        /// Every cell starts empty, with no power and no asteroid, and records its own position for
        /// later lookups.
        /// </summary>
        public void InitGridCells()
        {
            for (int col = 0; col < GRID_SIZE; col++)
            {
                for (int row = 0; row < GRID_SIZE; row++ )
                {
                    GridCell cell = new GridCell();
                    cell.empty = true;
                    cell.pos = new Vec2(col, row);
                    mPowerMap[col, row] = cell;
                }
            }
        }

        private void PopulateGridWithCurrentModules()
        {
            Vec2 modSize = new Vec2();
            Vec2 modPos = new Vec2();

            for (int modIndex = 0; modIndex < mModuleList.Count; modIndex++)
            {
                Module mod = mModuleList[modIndex];

                // A module covers GridSize cells starting at GridPos; the cell loops below index
                // the map with no bounds check, so every module must lie fully inside 0..19 on
                // both axes.
                modSize = new Vec2(mod.GridSize);
                modPos = new Vec2(mod.GridPos);

                // Mark the cell occupied by module as not empty
                for (int row = modPos.Y; row < modPos.Y + modSize.Y; row++)
                {
                    for (int col = modPos.X; col < modPos.X + modSize.X; col++)
                    {
                        mPowerMap[col, row].empty = false;

                        // Power spreads from each footprint cell, so a 2x2 powered module lights
                        // the union of four overlapping patterns.
                        string moduleKind = mod.ModuleControl.Kind;
                        if (mod.IsPowered)
                        {
                            // A powered module of kind "Minefield" still occupies its cells but
                            // spreads no power.
                            if (moduleKind != "Minefield")
                            {
                                AddAffectedCellsToPowerGrid(col, row);
                            }
                        }
                        else
                        {
                            // Cells in reach of an unpowered module are marked so a new powered
                            // module placed there can link power to it.
                            MarkPowerRequiredCells(col, row);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks a 13-cell pattern around (wd, ht): five cells along each axis centred on it, plus
        /// the four diagonal neighbours. For (5,5) that is x 3..7 on row 5, y 3..7 on column 5, and
        /// (4,4), (4,6), (6,4), (6,6). Cells that fall off the grid are skipped.
        /// </summary>
        private void AddAffectedCellsToPowerGrid(int wd, int ht)
        {
            //up and down line of five
            for (int x = wd - 2; x < wd + 3; ++x)
            {
                // Clips the line to the grid, so a source at column 0 powers only columns 0..2.
                if (x < GRID_SIZE && x >= 0)
                    mPowerMap[x, ht].powered = true;
            }

            //right and left line of five
            for (int y = ht - 2; y < ht + 3; ++y)
            {
                if (y < GRID_SIZE && y >= 0)
                    mPowerMap[wd, y].powered = true;
            }

            //diagonal powered cells

            //top left
            if (wd >= 1)
            {
                // The diagonal checks use ht and wd limits of 18, so a source on row or column 18
                // or 19 lights none of the diagonals on that side.
                if (ht >= 1)
                {
                    mPowerMap[wd - 1, ht - 1].powered = true;
                }
                if (ht < 18)
                {
                    mPowerMap[wd - 1, ht + 1].powered = true;
                }
            }
            //bottom right 
            if (wd < 18)
            {
                if (ht >= 1)
                {
                    mPowerMap[wd + 1, ht - 1].powered = true;
                }
                if (ht < 18)
                {
                    mPowerMap[wd + 1, ht + 1].powered = true;
                }
            }
        }

        /// <summary>
        /// Same 13-cell pattern and bounds as AddAffectedCellsToPowerGrid, but it sets
        /// unpoweredModuleNeighbour instead of powered.
        /// </summary>
        private void MarkPowerRequiredCells(int wd, int ht)
        {
            //up and down line of five
            for (int x = wd - 2; x < wd + 3; ++x)
            {
                if (x < GRID_SIZE && x >= 0)
                    mPowerMap[x, ht].unpoweredModuleNeighbour = true;
            }

            //right and left line of five
            for (int y = ht - 2; y < ht + 3; ++y)
            {
                if (y < GRID_SIZE && y >= 0)
                    mPowerMap[wd, y].unpoweredModuleNeighbour = true;
            }

            //diagonal powered cells

            //top left
            if (wd >= 1)
            {
                if (ht >= 1)
                {
                    mPowerMap[wd - 1, ht - 1].unpoweredModuleNeighbour = true;
                }
                if (ht < 18)
                {
                    mPowerMap[wd - 1, ht + 1].unpoweredModuleNeighbour = true;
                }
            }
            //bottom right 
            if (wd < 18)
            {
                if (ht >= 1)
                {
                    mPowerMap[wd + 1, ht - 1].unpoweredModuleNeighbour = true;
                }
                if (ht < 18)
                {
                    mPowerMap[wd + 1, ht + 1].unpoweredModuleNeighbour = true;
                }
            }
        }

        /// <summary>
        /// Marks each asteroid cell occupied and flags its four side neighbours, which become
        /// mining cells if they are also empty and powered.
        /// </summary>
        private void AddAsteroidsToGrid()
        {
            for (int index = 0; index < mAsteroidList.Count; index++)
            {
                BonusNode asteroid = mAsteroidList[index];

                // GridPos holds floats; the cast truncates them, and the value must be within
                // 0..19 because the map is indexed with no bounds check.
                int x = (int)asteroid.GridPos.x;
                int y = (int)asteroid.GridPos.y;

                mPowerMap[x, y].empty = false;
                mPowerMap[x, y].asteroid = true;
                // Edge guards keep the neighbour marks on the grid; 19 is the last index.
                if (x > 0)
                {
                    mPowerMap[(x - 1), y].asteroidNeighbour = true;
                }
                if (x < 19)
                {
                    mPowerMap[(x + 1), y].asteroidNeighbour = true;
                }
                if (y > 0)
                {
                    mPowerMap[x, (y - 1)].asteroidNeighbour = true;
                }
                if (y < 19)
                {
                    mPowerMap[x, (y + 1)].asteroidNeighbour = true;
                }
            }
        }

        /// <summary>
        /// Scans column by column, so each list is in column-major order. That order decides which
        /// cell the tutorial search finds first.
        /// </summary>
        private void PopulateCellLists()
        {
            for (int col = 0; col < GRID_SIZE; col++)
            {
                for (int row = 0; row < GRID_SIZE; row++)
                {
                    GridCell celli = mPowerMap[col, row];
                    // Only empty powered cells can be chosen; occupied or asteroid cells never
                    // enter any list.
                    if (celli.empty && celli.powered)
                    {
                        Vec2 cell = new Vec2(col, row);
                        mPoweredCells.Add(cell);

                        // A cell can go into several lists; for example a cell touching both an
                        // asteroid and an unpowered module's reach ends up in all four.
                        if (celli.asteroidNeighbour)
                        {
                            mPoweredMiningCells.Add(cell);

                            if (celli.unpoweredModuleNeighbour)
                            {
                                mPoweredLinkingMiningCells.Add(cell);
                            }
                        }

                        // Checked apart from the asteroid branch, so linking cells include those
                        // with no asteroid nearby.
                        if (celli.unpoweredModuleNeighbour)
                        {
                            mPoweredLinkingCells.Add(cell);
                        }
                    }
                }
            }
        }

        #endregion

        #region Auto Placement

        /// <summary>
        /// Called by PlaceModuleManager when it is in Tutorial Auto Place mode.
        /// </summary>
        public void SelectTutorialUnpoweredLocation(out Vec2 unpoweredLocation, out Vec2 poweredLocation)
        {
            // we want a random unpowered cell which has a powered cell as its neighbour

            System.Func<GridCell, bool> isValidUnpoweredCell = (GridCell unpowered) => { 
                // A target must be empty, unpowered and not an asteroid, so a module placed there
                // still needs power from the adjacent powered cell.
                return !unpowered.powered && unpowered.empty && !unpowered.asteroid;
            };

            // iterate through powered cells to find an unoccupied cell beside it
            foreach (Vec2 poweredCell in mPoweredCells)
            {
                // The result is not random: the first powered cell in list order with a valid
                // neighbour wins.
                GridCell powered = mPowerMap[poweredCell.X, poweredCell.Y];
                if (!powered.asteroid)
                {
                    GridCell unpowered;
                    // Neighbours are tried in a fixed order: left, up-left, up, down, down-right,
                    // right. The up-left check is reached only when X > 0, and down-right only
                    // when Y + 1 < 20.
                    if (poweredCell.X > 0)
                    {
                        unpowered = mPowerMap[poweredCell.X - 1, poweredCell.Y];
                        if (isValidUnpoweredCell(unpowered))
                        {
                            unpoweredLocation = unpowered.pos;
                            poweredLocation = powered.pos;
                            return;
                        }

                        if (poweredCell.Y > 0)
                        {
                            unpowered = mPowerMap[poweredCell.X - 1, poweredCell.Y - 1];
                            if (isValidUnpoweredCell(unpowered))
                            {
                                unpoweredLocation = unpowered.pos;
                                poweredLocation = powered.pos;
                                return;
                            }
                        }
                    }

                    if (poweredCell.Y > 0)
                    {
                        unpowered = mPowerMap[poweredCell.X, poweredCell.Y - 1];
                        if (isValidUnpoweredCell(unpowered))
                        {
                            unpoweredLocation = unpowered.pos;
                            poweredLocation = powered.pos;
                            return;
                        }
                    }

                    // The down and right bounds test against GRID_SIZE, so row 19 and column 19
                    // are never read past.
                    if (poweredCell.Y + 1 < GRID_SIZE)
                    {
                        unpowered = mPowerMap[poweredCell.X, poweredCell.Y + 1];
                        if (isValidUnpoweredCell(unpowered))
                        {
                            unpoweredLocation = unpowered.pos;
                            poweredLocation = powered.pos;
                            return;
                        }

                        if (poweredCell.X + 1 < GRID_SIZE)
                        {
                            unpowered = mPowerMap[poweredCell.X + 1, poweredCell.Y + 1];
                            if (isValidUnpoweredCell(unpowered))
                            {
                                unpoweredLocation = unpowered.pos;
                                poweredLocation = powered.pos;
                                return;
                            }
                        }
                    }

                    if (poweredCell.X + 1 < GRID_SIZE)
                    {
                        unpowered = mPowerMap[poweredCell.X + 1, poweredCell.Y];
                        if (isValidUnpoweredCell(unpowered))
                        {
                            unpoweredLocation = unpowered.pos;
                            poweredLocation = powered.pos;
                            return;
                        }
                    }
                }
            }

            // With no match both outputs are still set, to (0,0) and (1,1), so callers get values
            // either way.
            log.Error("Unable to find unpowered cell with powered cell adjacent");
            unpoweredLocation = Vec2.zero;
            poweredLocation = Vec2.one;
        }

        //randomly locates a cell (used for non-power modules with no tutorial-overrides)
        public Vec2 RandomallyDetermineCell()
        {
            // Falls back to (0,0) if every list is empty.
            Vec2 pos = new Vec2(0, 0);
            int iRange = 0;

            // Priority is linking-mining, then mining (both only for production modules), then
            // linking, then any powered cell; the first non-empty list is used.
            if ((mIsResourceMod) && (mPoweredLinkingMiningCells.Count > 0))
            {
                iRange = mPoweredLinkingMiningCells.Count;
                int iRandIndex = 0;
                // UnityEngine.Random.Range with int bounds excludes the maximum, so the index lies
                // in 0..count-1; with one entry the call is skipped and index 0 is used.
                if (iRange > 1)
                    iRandIndex = UnityEngine.Random.Range(0, iRange);

                pos = mPoweredLinkingMiningCells[iRandIndex];
            }
            else if ((mIsResourceMod) && (mPoweredMiningCells.Count > 0))
            {
                iRange = mPoweredMiningCells.Count;
                int iRandIndex = 0;
                if (iRange > 1)
                    iRandIndex = UnityEngine.Random.Range(0, iRange);

                pos = mPoweredMiningCells[iRandIndex];
            }
            else if (mPoweredLinkingCells.Count > 0)
            {
                // Reached by every module kind, and by production modules when no powered cell
                // touches an asteroid.
                iRange = mPoweredLinkingCells.Count;
                int iRandIndex = 0;
                if (iRange > 1)
                    iRandIndex = UnityEngine.Random.Range(0, iRange);

                pos = mPoweredLinkingCells[iRandIndex];
            }
            else if (mPoweredCells.Count > 0)
            {
                iRange = mPoweredCells.Count;
                int iRandIndex = 0;
                if (iRange > 1)
                    iRandIndex = UnityEngine.Random.Range(0, iRange);

                pos = mPoweredCells[iRandIndex];
            }
            else
            {
                // No empty powered cell exists, so the error is logged and (0,0) is returned.
                log.Error("Unable to find valid placement location");
            }

            return pos;
        }

        #endregion
    }
}
