/*
 * Builds the construct tab's module list. Awake scans the object definitions for level-1 items
 * with a module tag and keeps the keys of those the tab offers. It also tallies, by localized
 * name, the per-module limits for the current outpost level and how many of each are built in the
 * base. Start then adds one switch per kept key in scan order, finalises the group, selects its
 * default and releases the list.
 */
using System.Collections.Generic;
using System.Text;
using Game.Controllers;
using Game.UIControllers.Common.ContextSwitch;
using Game.UIControllers.Common.Tab;
using Lib.Engine.GameData;

namespace Game.UIControllers.StoreDialog.Components.Construct
{
    public sealed class ModuleTabContent : TabContent
    {
        public ConstructModuleDetails mBuildModuleDetails;
        public SwitchGroup mModuleGroup;
        
        private List<string> mModuleList;

        private void Awake()
        {
            mModuleList = new List<string>();
            var MaxModules = new Dictionary<string, int>();
            var ModuleCount = new Dictionary<string, int>();
            var tempStr = new StringBuilder();
            
            Context rootContext = Context.Root;
            Context objectContext = rootContext.Get("objects");
            Context baseContext = rootContext.Get("instances.base");
            int outpostLevel = 0;
            // The outpost level picks which "max<level>" key is read below.
            rootContext.TryGetValue("instances.base.Outpost.type.level", out outpostLevel);
            foreach (var objKey in objectContext.Keys)
            {
                string tag;
                Context item = objectContext.Get(objKey);
                // Only first-level definitions count, so each module type appears once rather than
                // once per level.
                if (item.TryGetValue("tag", out tag) && BaseController.IsModuleTag(tag) && (int)item["level"] == 1)
                {
                    string name;
                    item.TryGetValue("name", out name);
                    // Should be static.
                    string key = item.Process(name);

                    // These are used for dictionary list init.
                    if (!ModuleCount.ContainsKey(key))
                    {
                        ModuleCount.Add(key, 0);
                    }
                    // Production-type modules are offered unless they produce "Zyn"; one with no
                    // "produces" value is offered too.
                    if (tag == "Production" ||
                        tag == "Module" ||
                        tag == "Minefield")
                    {
                        string produces;
                        if (!item.TryGetValue("produces", out produces) || produces != "Zyn")
                        {
                            mModuleList.Add(objKey);
                        }
                    }
                    // Research, ship factory and repair yard modules are offered only when their
                    // "cb" value is 1.
                    if (tag == "Research" ||
                        tag == "ShipFactory" ||
                        tag == "RepairYard")
                    {
                        int cb;
                        if (item.TryGetValue("cb", out cb) && cb == 1)
                        {
                            mModuleList.Add(objKey);
                        }
                    }


                    // The first definition seen for a name sets its limit, read from "max<level>";
                    // for example, outpost level 3 reads "max3". A definition without that key
                    // leaves the name with no limit.
                    if (!MaxModules.ContainsKey(key))
                    {
                        if (tempStr.Length > 0)
                        {
                            tempStr.Remove(0, tempStr.Length);
                        }
                        tempStr.Append("max");
                        tempStr.Append(outpostLevel);
                        int tmpInt;
                        if (item.TryGetValue(tempStr.ToString(), out tmpInt))
                        {
                            MaxModules.Add(key, tmpInt);
                        }
                    }
                }
            }

            foreach (var baseKey in baseContext.Keys)
            {
                string type;
                Context tmpContext = null;
                // Outpost and RepairYard base entries are left out of the count.
                if (baseKey != "Outpost" && baseKey != "RepairYard")
                {
                    tmpContext = baseContext.Get(baseKey);
                }

                if (tmpContext != null && tmpContext.TryGetValue("type.tag", out type) && BaseController.IsModuleTag(type))
                {
                    string itemName;
                    tmpContext.TryGetValue("type.name", out itemName);
                    string localizedName = tmpContext.Process(itemName);
                    // Counts built instances by localized name to match the keys made above. Names
                    // with no level-1 definition are ignored.
                    if (ModuleCount.ContainsKey(localizedName))
                    {
                        ModuleCount[localizedName] += 1;
                    }
                }
            }
        }
        
        private void Start()
        {
            if (mModuleList == null)
            {
                return;
            }

            mModuleGroup.Dialog = mTab.mDialogController;
                    
            for (int i = 0; i < mModuleList.Count; ++i)
            {
            	mModuleGroup.AddSwitch(mModuleList[i]);
            }
            // The default switch is chosen only after the group has been told all switches are
            // added.
            mModuleGroup.AllSwitchesAdded();
            mModuleGroup.SelectDefaultSwitch();
            // The key list is dropped once the switches exist.
            mModuleList = null;
        }
    }
}
