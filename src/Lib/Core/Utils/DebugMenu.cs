/*
 * Data types for a debug menu. DebugMenuItem holds a label plus, depending on the constructor, a
 * plain callback, a callback that is also given a GameObject, a list of options with a selected
 * index, or child items that form a submenu. DebugMenu is a MonoBehaviour that holds a root item,
 * a highlight colour and a time field.
 */
using Lib.Core.Math;
using System.Collections.Generic;
using UnityEngine;

namespace Lib.Core.Utils
{
    public class DebugMenuItem
    {
        public delegate void Callback(DebugMenuItem dmi);
        public delegate void CallbackGameObject(DebugMenuItem dmi, GameObject ga);

        public DebugMenuItem(string name) {Name = name;}
        public DebugMenuItem(string name, DebugMenuItem.Callback fnc):this(name) { CallbackFunction = fnc; }
        public DebugMenuItem(string name, DebugMenuItem.CallbackGameObject fnc):this(name) { CallbackGameObjectFunction = fnc; }
        /// <summary>
        /// This constructor chains through the callback constructor, so both Options and
        /// CallbackFunction get set; CurrentOption starts at 0 as an index into Options.
        /// </summary>
        public DebugMenuItem(string name, List<string> options, DebugMenuItem.Callback fnc): this(name,fnc) { Options = options; }
        public DebugMenuItem(string name, List<DebugMenuItem> children):this(name) { Children = children; }

        public string Name; 
        public List<string> Options; //Allows scrolling the different options
        public List<DebugMenuItem> Children;

        /// <summary>
        /// The private setters fix the callbacks at construction; each constructor sets at most one
        /// of the two.
        /// </summary>
        public Callback CallbackFunction { get; private set; }
        public CallbackGameObject CallbackGameObjectFunction { get; private set; }

        public int CurrentOption=0;

    }
    public class DebugMenu : MonoBehaviour
    {
        public DebugMenuItem This; // is null for now

        const float lerpRange = 0.2f;
        
        protected float time;
        Color32 highlight = Color32Utils.Yellow;
    }
}
