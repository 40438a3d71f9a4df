/*
 * Tracks integer stats in a controller's context and, for each stat, writes derived keys
 * describing how it has changed since it was cached. CacheStatsList takes a snapshot of the
 * current value of every name in mModifiableValues. UpdateStatsListVariation then compares the
 * live values against that snapshot. SetController swaps the controller and moves event hooks with
 * it through the virtual register and deregister methods, which are empty here. Nothing is cached
 * until mModifiableValues has been filled.
 */
using System.Collections.Generic;
using System.Text;
using Game.Controllers.Base;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.UIControllers.Common
{
    public class ModifiableStatsList : MonoBehaviour
    {
        /// <summary>
        /// Names of the context keys that hold int stats. Each name also prefixes the derived keys
        /// name_var, name_neg, name_delta and name_default.
        /// </summary>
        protected string[] mModifiableValues;

        protected Dictionary<string, int> mCachedValues; // Cached values, containing the values the panel is comparing to see if there's changes.
        protected BaseObjectController mController;

        private void OnDestroy()
        {
            if (mController != null)
            {
                DeregisterControllerEvents();
            }
        }
        /// <summary>
        /// The old controller is deregistered before being replaced, so its events stop reaching
        /// this list. RegisterControllerEvents still runs when null is passed.
        /// </summary>
        public virtual void SetController(BaseObjectController mBaseObjectController)
        {
            if (mController != null)
            {
                DeregisterControllerEvents();
            }
            mController = mBaseObjectController;

            RegisterControllerEvents();
        }
        
        protected virtual void RegisterControllerEvents()
        {

        }
        protected virtual void DeregisterControllerEvents()
        {

        }

        // Cache the Stats of the current item so we can compare and see if there any changes
        protected virtual void CacheStatsList()
        {
            // With no stat names there is nothing to cache, and mCachedValues is left as it was.
            if (mModifiableValues == null)
            {
                return;
            }
            if (mCachedValues == null)
            {
                mCachedValues = new Dictionary<string, int>();
            }
            else
            {
                // The derived keys are reset to the unchanged state only on a repeat cache: zero
                // variation, not negative, no delta, default shown.
                for (int iTempArray = 0; iTempArray < mModifiableValues.Length; iTempArray++)
                {
                    string statsListField = mModifiableValues[iTempArray];

                    StringBuilder field = StringUtil.EmptyStringBuilder;
                    mController.CurrentContext[field.Empty().Append(statsListField).Append("_var").ToString()] = 0;
                    mController.CurrentContext[field.Empty().Append(statsListField).Append("_neg").ToString()] = 0;
                    mController.CurrentContext[field.Empty().Append(statsListField).Append("_delta").ToString()] = 0;
                    mController.CurrentContext[field.Empty().Append(statsListField).Append("_default").ToString()] = 1; // Show the list
                }
            }

            for (var iModifiableValues = 0; iModifiableValues < mModifiableValues.Length; iModifiableValues++)
            {
                int newValue;
                // A missing or non-int value is logged and keeps any older cached value it had.
                if (mController.CurrentContext.TryGetValue(mModifiableValues[iModifiableValues], out newValue))
                {
                    mCachedValues[mModifiableValues[iModifiableValues]] = newValue;
                }
                else
                {
                    Debug.LogError(mModifiableValues[iModifiableValues] + " is not set, or not an int");
                }
            }

            // Comparing right after caching writes the unchanged state for every stat that could
            // be cached.
            UpdateStatsListVariation();
        }

        protected virtual void UpdateStatsListVariation()
        {
            if (mCachedValues == null || mModifiableValues == null)
            {
                return;
            }

            for (int iNumValues = 0; iNumValues < mModifiableValues.Length; iNumValues++)
            {
                StringBuilder serial = StringUtil.EmptyStringBuilder;
                string statsListField = mModifiableValues[iNumValues];
                // Stats absent from the context, or never cached, are skipped and their derived
                // keys are left untouched.
                int newValue;
                // Only update the value if the Controller has it in its current context

                if (mController.CurrentContext.TryGetValue(statsListField, out newValue) && mCachedValues.ContainsKey(statsListField))
                {
                    if (newValue != mCachedValues[mModifiableValues[iNumValues]])
                    {
                        // The variation is the percent change measured against the new value, then
                        // floored. With last 100 and new 120 it is floor(20/120*100) = 16 and _neg
                        // is 0. With last 100 and new 80 it is -25 and _neg is 1. A new value of 0
                        // forces the variation to 0.
                        var lastValue = mCachedValues[statsListField];

                        // Calculate the variation if required.
                        int variation = newValue == 0 ? 0 : Mathf.FloorToInt((((float)newValue - (float)lastValue) / newValue) * 100f);

                        //We Moved Back To same so need to set the variation context to Zero
                        if (newValue == lastValue)
                        {
                            mController.CurrentContext[serial.Empty().Append(statsListField).Append("_var").ToString()] = 0;
                            mController.CurrentContext[serial.Empty().Append(statsListField).Append("_neg").ToString()] = 0;
                            mController.CurrentContext[serial.Empty().Append(statsListField).Append("_delta").ToString()] = 0;
                            mController.CurrentContext[serial.Empty().Append(statsListField).Append("_default").ToString()] = 1;
                        }
                        else
                        {
                            mController.CurrentContext[serial.Empty().Append(statsListField).Append("_var").ToString()] = variation;
                            mController.CurrentContext[serial.Empty().Append(statsListField).Append("_neg").ToString()] = newValue < lastValue ? 1 : 0;
                            // _delta is 1 only when both values are non-zero and the floored
                            // variation is non-zero. For example, last 0 and new 5 gives a
                            // variation of 100 but _delta 0.
                            mController.CurrentContext[serial.Empty().Append(statsListField).Append("_delta").ToString()] = newValue == 0 || lastValue == 0 || variation == 0 ? 0 : 1;
                            // _default is 0 only while a change is being reported.
                            mController.CurrentContext[serial.Empty().Append(statsListField).Append("_default").ToString()] = 0;
                        }
                    }
                    else
                    {
                        // The live value equals the snapshot, so the unchanged state is reported.
                        mController.CurrentContext[serial.Empty().Append(statsListField).Append("_var").ToString()] = 0;
                        mController.CurrentContext[serial.Empty().Append(statsListField).Append("_neg").ToString()] = 0;
                        mController.CurrentContext[serial.Empty().Append(statsListField).Append("_delta").ToString()] = 0;
                        mController.CurrentContext[serial.Empty().Append(statsListField).Append("_default").ToString()] = 1;
                    }
                }
            }
        }
    }
}
