/*
 * Fills one player's battle details. Init binds the object to the given context path and writes a
 * name and health entry for each module, or for each ship when there are no modules, under that
 * context's "details" node. It then spawns one table row bound to each entry. Layout is refreshed
 * straight away if the object is active, and again on the first Update after it becomes active,
 * which then disables the component.
 */
using Game.Descriptor;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Audio;
using Lib.Engine.Components;
using Lib.Engine.Entity;
using Lib.Engine.GameData;
using Lib.Engine.Graphics;

using UnityEngine;

using Context = Lib.Engine.GameData.Context;

namespace Game.UIControllers.BattleReportDialog.Components
{
    /// <summary>
    /// Controller for the details table for a player's statistics in the battle report.
    /// Does the generation of the rows in the table and the initial refresh of stretches and anchors.
    /// The rest of the setup of the table is the responsiblity of the parent controller (<see cref="Game.UIControllers.BattleReportDialog.BattleResultDialogController"/>
    /// </summary>
    [RequireComponent(typeof(ContextPathComponent))]
    public class PlayerBattleResultDetails : MonoBehaviour
    {
        #region Fields

        static Logger log = Log.GetLoggerForClass(typeof(PlayerBattleResultDetails));

        [SerializeField]
        private GameObject RowPrefab;

        [SerializeField]
        private UITable Table;

        /// <summary>
        /// Enabled and forced to update once the rows exist. Null entries are skipped.
        /// </summary>
        [SerializeField]
        private UIStretch[] StretchesToUpdateAfterLoad;

        [SerializeField]
        private UIAnchor[] AnchorsToUpdateAfterLoad;

        #endregion

        #region Methods

        public void Init(BattleResultDescr.PlayerResult playerData, string playerDataContextPath)
        {
            // Both references are needed to spawn rows. Without them Init logs and returns before
            // touching any context.
            if(RowPrefab == null || Table == null)
            {
                log.Error("Row prefab or table pointer is missing. RowPrefab: ", RowPrefab == null ? "null" : "Exists", ", Table Pointer: ", Table == null ? "null" : "Exists");
                return;
            }
            gameObject.SetContext(playerDataContextPath);

            // RequireComponent guarantees this component exists. Its FullContextPath is the
            // resolved form of the path just set and is used to reach this player's data.
            var contextPathComponent = GetComponent<ContextPathComponent>();
            var playerDataContext = Context.Root.Get(contextPathComponent.FullContextPath);
            var detailsContext = playerDataContext.Get("details");
            var objectsContext = Context.Root.Get("objects");
            var sb = StringUtil.EmptyStringBuilder;

            // Modules take precedence, and ships are read only when there are no modules. With
            // neither, no rows are made, but the table is still flagged for repositioning.
            if(playerData.modules != null && playerData.modules.Length > 0)
            {
                var numModules = playerData.modules.Length;

                for(var i = 0; i < numModules; ++i)
                {
                    var module = playerData.modules[i];

                    // Entry i takes its name from the "objects" context key built from the type
                    // plus ".name", and the row is bound to the relative path "details.i", for
                    // example "details.2" when i is 2. Each key is finished with ToString before
                    // the builder is emptied again.
                    var api = detailsContext.Get(i.ToString());
                    api["name"] = objectsContext[sb.Empty().Append(module.moduleType).Append(".name").ToString()];
                    api["health"] = module.health;

                    GenerateRow(sb.Empty().Append("details.").Append(i).ToString(), i);
                }
            }
            else if(playerData.ships != null && playerData.ships.Length > 0)
            {
                var numShips = playerData.ships.Length;

                for(var i = 0; i < numShips; ++i)
                {
                    var ship = playerData.ships[i];

                    var api = detailsContext.Get(i.ToString());
                    api["name"] = objectsContext[sb.Empty().Append(ship.shipType).Append(".name").ToString()];
                    api["health"] = ship.health;

                    GenerateRow(sb.Empty().Append("details.").Append(i).ToString(), i);
                }
            }

            // Setting repositionNow makes the table lay itself out on its own next update, which
            // covers an inactive object. When the object is active, the layout and refresh happen
            // immediately.
            Table.repositionNow = true;
            if(gameObject.activeInHierarchy)
            {
                Table.Reposition();
                RefreshStretchesAndAnchors();
            }
        }

        private void RefreshStretchesAndAnchors()
        {
            if(StretchesToUpdateAfterLoad != null && StretchesToUpdateAfterLoad.Length > 0)
            {
                var stretchCount = StretchesToUpdateAfterLoad.Length;
                for(var i = 0; i < stretchCount; ++i)
                {
                    var stretch = StretchesToUpdateAfterLoad[i];
                    if(stretch != null)
                    {
                        stretch.enabled = true;
                        stretch.UpdateNow();
                    }
                }
            }

            if(AnchorsToUpdateAfterLoad != null && AnchorsToUpdateAfterLoad.Length > 0)
            {
                var anchorCount = AnchorsToUpdateAfterLoad.Length;
                for(var i = 0; i < anchorCount; ++i)
                {
                    var anchor = AnchorsToUpdateAfterLoad[i];
                    if(anchor != null)
                    {
                        anchor.enabled = true;
                        anchor.UpdateNow();
                    }
                }
            }
        }

        /// <summary>
        /// Spawns the prefab under the table and renames it "a" plus the index and " - " before its
        /// existing name, for example "a2 - " for index 2. It then binds the row to contextPath.
        /// </summary>
        private void GenerateRow(string contextPath, int index)
        {
            var row = NGUITools.AddChild(Table.gameObject, RowPrefab);
            row.name = StringUtil.EmptyStringBuilder.Append('a').Append(index).Append(" - ").Append(row.name).ToString();

            row.SetContext(contextPath);
        }

        /// <summary>
        /// Runs once. Disabling first stops later frames, and the refresh then catches layout that
        /// Init skipped while the object was inactive.
        /// </summary>
        void Update()
        {
            enabled = false;
            RefreshStretchesAndAnchors();
        }

        #endregion
    }
}
