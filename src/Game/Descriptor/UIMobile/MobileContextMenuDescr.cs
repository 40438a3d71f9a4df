/*
 * Holds context menu data for grid modules. Each entry is found by module name and has a title, a
 * level, and a set of named states. Each state lists buttons, info and process entries, and
 * dynamic buttons whose Cause strings become expression delegates. The lookups scan BaseData
 * linearly and return defaults when nothing matches. LoadConditionFunctions fills every dynamic
 * button's Expression after loading and must run before those delegates are read.
 */
using System;
using Lib.Engine.Descriptor;
using Lib.Engine.GameData;
using Lib.Core;
using Lib.Core.Utils;

namespace Game.Descriptor.UIMobile
{
    public class MobileContextMenuDescr : Descr
    {
        public ModuleContextStruct[] BaseData;
        public ButtonStateStruct[] ButtonStates;

        public struct ModuleContextStruct
        {
            public string Name;
            public string Title;
            public string Level;
            public ModuleStateStruct[] States;
        }

        public struct ModuleStateStruct
        {
            public string State;
            public string[] Buttons;
            public InfoStruct[] Info;
            public ProcessStruct[] Process;
            public DynamicButton[] DynamicButtons;
        }

        public struct InfoStruct
        {
            public string Value;
            public bool Dynamic;
            public string Context;
        }

        public struct ProcessStruct
        {
            public string Type;
            public string Atlas;
            public string Value;
            public bool Dynamic;
            public string Context;
        }

        public struct DynamicButton
        {
            public string Type;
            public UpdateStates[] UpdateStates;
        }

        /// <summary>
        /// Cause is the expression key for this update; Expression holds the delegate resolved from
        /// it by LoadConditionFunctions and is excluded from JSON.
        /// </summary>
        public struct UpdateStates
        {
            public string Action;
            public string Cause;
            public string Reason;

            [Newtonsoft.Json.JsonIgnore]
            public Func<IContext, bool> Expression;
        }

        public struct ButtonStateStruct
        {
            public string ButtonType;
            public DisabledStateStruct[] DisabledStates;
        }

        public struct DisabledStateStruct
        {
            public string State;
            public string Reason;
        }

        /// <summary>
        /// Returns the first state whose State equals the argument, within the first module whose
        /// Name matches. If a matching module has no such state, the scan moves on to later modules
        /// with the same name. When nothing matches, the result is a default struct whose arrays
        /// and strings are all null, so callers must check them. BaseData, and the States of any
        /// module whose name matches, must be non-null.
        /// </summary>
        public ModuleStateStruct GetDataForState(string ModuleTag, string State)
        {
            int icount = BaseData.Length;
            for (int i = 0; i < icount; i++)
            {
                if (BaseData[i].Name == ModuleTag)
                {
                    int jcount = BaseData[i].States.Length;
                    for (int j = 0; j < jcount; j++)
                    {
                        if (BaseData[i].States[j].State == State)
                        {
                            return BaseData[i].States[j];
                        }
                    }
                }
            }
            return new ModuleStateStruct();
        }

        /// <summary>
        /// Returns a two-element array {Title, Level} for the first module whose Name matches. An
        /// unknown tag returns the two fixed placeholder strings below instead, so the result
        /// always has two entries.
        /// </summary>
        public string[] GetTitleDetails(string ModuleTag)
        {
            int icount = BaseData.Length;
            for (int i = 0; i < icount; i++)
            {
                if (BaseData[i].Name == ModuleTag)
                {
                    return new string[] { BaseData[i].Title, BaseData[i].Level };
                }
            }
            return new string[] { "[type.name]", "[type.level:LE=]" };
        }

        /// <summary>
        /// Returns the descriptor's own array, so changes made by a caller alter the loaded data.
        /// </summary>
        public ButtonStateStruct[] GetButtonStates()
        {
            return ButtonStates;
        }

        /// <summary>
        /// Internal call after copying JSON data and before expression evaluation
        /// and making anything final.
        /// </summary>
        /// <param name="parentUrl">If not null, the path of the file that included this.</param>
        public override void AfterLoad(string parentUrl)
        {
            // Adds nothing beyond the base loading step.
            base.AfterLoad(parentUrl);
        }

        /// <summary>
        /// Used when XML and JSON are in their final forms and ready to recieve any
        /// runtime/authored code.
        /// </summary>
        public void LoadConditionFunctions()
        {
            // Indexing straight into the arrays writes into the stored struct elements themselves,
            // so, unlike a local copy, each assignment is kept. BaseData, every States array and
            // every UpdateStates array must be non-null. DynamicButtons may be null and is
            // skipped. Every Cause is looked up, and Cause is left in place afterwards.
            int icount = BaseData.Length;
            for (int i = 0; i < icount; i++)
            {
                for (int j = 0; j < BaseData[i].States.Length; j++)
                {
                    if (BaseData[i].States[j].DynamicButtons != null)
                    {
                        for (int k = 0; k < BaseData[i].States[j].DynamicButtons.Length; k++)
                        {
                            for (int l = 0; l < BaseData[i].States[j].DynamicButtons[k].UpdateStates.Length; l++)
                            {
                                BaseData[i].States[j].DynamicButtons[k].UpdateStates[l].Expression =
                                    Lib.Core.Utils.Singleton<ExpressionManager>.Inst.Lookup(
                                        BaseData[i].States[j].DynamicButtons[k].UpdateStates[l].Cause
                                    );
                            }
                        }
                    }
                }
            }
        }
    }
}
