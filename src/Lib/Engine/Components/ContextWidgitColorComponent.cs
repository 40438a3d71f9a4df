/*
 * Colours the attached UIWidget from a colour range chosen by the ContextRangeComponent base
 * class, falling back to DefaultColor through GetDefaultRangeResult.
 */
using System;
using UnityEngine;
using Lib.Engine.GameData;
using Lib.Core;

namespace Lib.Engine.Components
{
    [RequireComponent(typeof(UIWidget))]
    [AddComponentMenu("Context/Context Colour From Range")]
    public class ContextWidgitColorRangeComponent : ContextRangeComponent<Color, RangeColor>
    {
        private UIWidget mWidgit;


        [SerializeField]
        private Color DefaultColor = Color.white;


        /// <summary>
        /// The widget is cached before base.Start() runs, so mWidgit is already set when the base
        /// class's start logic executes.
        /// </summary>
        protected override void Start()
        {
            mWidgit = GetComponent<UIWidget>();
            base.Start();
        }

        protected override Color GetDefaultRangeResult()
        {
            return DefaultColor;
        }

        protected override void SetRangeResult(Context context, Color value)
        {
            mWidgit.color = value;
        }
    }
}
