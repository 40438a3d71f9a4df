/*
 * Drives UI state from ordered lists of conditions over context values. Each ContextCondition
 * compares two operands, and each operand is a literal or a bracketed context key. On first use,
 * ContextConditionalComponent folds all operands into one bind string, rewrites the operand fields
 * to bare keys and caches the literals. On every update it tests the conditions in order, treating
 * runs joined by AndNext as one test. It then hands the first passing condition's ValueBoxed, or
 * GetDefaultResult when none pass, to SetResult. Concrete components differ only in their value
 * type and in how SetResult applies it: colours, enabled objects, multi-state buttons, sprite
 * names, label text, tweens or widget sizes.
 */
using System;
using System.Text;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Components.Interfaces;
using Lib.Engine.GameData;
using Game.UIControllers.Common.MultiStateButton;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Lib.Engine.Components
{
    /// <summary>
    /// The first six compare operands as floats and the last two as strings; SetupBindString picks
    /// the mode from this, and each Check method breaks on kinds from the other group.
    /// </summary>
    public enum ContextConditionType
    {
        LessThan,
        LessThanOrEquals,
        Equals,
        NotEquals,
        GreaterThan,
        GreaterThanOrEquals,
        StringEquals,
        StringNotEquals
    }

    /// <summary>
    /// Serialized settings plus runtime cache for one test; each subclass adds the value the
    /// component applies when this test wins.
    /// </summary>
    public abstract class ContextCondition : TaldevexObject
    {
        /// <summary>
        /// Authored as a literal or a bracketed key. After SetupBindString it holds the bare key,
        /// or null when the operand was a float literal (float mode) or unbracketed (string mode).
        /// </summary>
        public string ContextValue1;
        public ContextConditionType Condition;
        public string ContextValue2;
        public bool AndNext;//this condition will is And'd with the condition following it

        /// <summary>
        /// x and y hold the parsed float literals for the first and second operands, or 0 when that
        /// operand is a key.
        /// </summary>
        [NonSerialized]
        public Vector2 NonContextFloats;

        /// <summary>
        /// String-mode literal for the first operand; null when the operand was a bracketed key.
        /// </summary>
        [NonSerialized]
        public string NonContextStr1;

        [NonSerialized]
        public string NonContextStr2;

        /// <summary>
        /// Stays in float mode until SetupBindString recomputes it from Condition.
        /// </summary>
        [NonSerialized]
        public bool IsFloatCompare = true;

        public abstract object ValueBoxed { get; }

        //---------------------------------------------
        public bool CheckFloatCondition(float value1, float value2)
        {
            switch (Condition)
            {
                case ContextConditionType.Equals:
                    // Mathf.Epsilon is the smallest positive float, so this is all but exact
                    // equality; values that differ by rounding count as unequal.
                    return Mathf.Abs(value1 - value2) <= Mathf.Epsilon;
                case ContextConditionType.GreaterThan:
                    return value1 > value2;
                case ContextConditionType.GreaterThanOrEquals:
                    return value1 >= value2;
                case ContextConditionType.LessThan:
                    return value1 < value2;
                case ContextConditionType.LessThanOrEquals:
                    return value1 <= value2;
                case ContextConditionType.NotEquals:
                    return Mathf.Abs(value1 - value2) > Mathf.Epsilon;
                default:
                    DebugUtils.Break("Unknown condition: ", Condition);
                    return false;
            }
        }

        public bool CheckStringCondition(string value1, string value2)
        {
            switch (Condition)
            {
                case ContextConditionType.StringEquals:
                    // When called from ContextConditionalComponent both operands are non-null,
                    // because null lookups return false before reaching here.
                    return value1 == value2;
                case ContextConditionType.StringNotEquals:
                    return value1 != value2;
                default:
                    DebugUtils.Break("Unknown condition: ", Condition);
                    return false;
            }
        }
    }

    /// <summary>
    /// Each subclass only fixes the Value type; ValueBoxed boxes it for SetResult, which asserts
    /// and casts it back.
    /// </summary>
    [Serializable]
    public sealed class ContextConditionBool : ContextCondition
    {
        public bool Value;

        public override object ValueBoxed { get { return Value; } }
    }

    [Serializable]
    public sealed class ContextConditionTargets : ContextCondition
    {
        /// <summary>
        /// Objects to enable when this condition wins; the multi-target component also gathers them
        /// into its UniqueObjects.
        /// </summary>
        public UnityEngine.Object[] Targets;

        public override object ValueBoxed { get { return Targets; } }
    }

    [Serializable]
    public sealed class ContextConditionFloat : ContextCondition
    {
        public float Value;

        public override object ValueBoxed { get { return Value; } }
    }

    [Serializable]
    public sealed class ContextConditionInt : ContextCondition
    {
        public int Value;

        public override object ValueBoxed { get { return Value; } }
    }

    [Serializable]
    public sealed class ContextConditionString : ContextCondition
    {
        public string Value;

        public override object ValueBoxed { get { return Value; } }
    }

    [Serializable]
    public sealed class ContextConditionColor : ContextCondition
    {
        public Color Value;

        public override object ValueBoxed { get { return Value; } }
    }

    [Serializable]
    public sealed class ContextConditionTween : ContextCondition
    {
        public UITweener[] Value;

        public override object ValueBoxed { get { return Value; } }
    }

    [Serializable]
    public sealed class ContextConditionVector2 : ContextCondition
    {
        public Vector2 Value;

        public override object ValueBoxed { get { return Value; } }
    }

    /// <summary>
    /// Sets the colour of the UIWidget on this object to the winning condition's colour, or to
    /// Default.
    /// </summary>
    [AddComponentMenu("Context/Context Conditional Colour")]
    [RequireComponent(typeof(UIWidget))]
    public class ContextConditionalColorComponent : ContextConditionalComponent
    {
        [SerializeField]
        protected ContextConditionColor[] Conditions;

        [SerializeField]
        protected Color Default;

        protected override ContextCondition[] AllConditions { get { return Conditions; } }

        protected override object GetDefaultResult()
        {
            return Default;
        }

        private UIWidget mWidgit;

        protected override void SetResult(Context context, object value)
        {
            DebugUtils.Assert(value is Color);
            // The widget is fetched on the first result and reused afterwards.
            if(mWidgit == null)
            {
                mWidgit = GetComponent<UIWidget>();
                DebugUtils.Assert(mWidgit != null);
            }

            mWidgit.color = (Color)value;
        }
    }

    /// <summary>
    /// Does nothing other than setup a ContextBind where more binds are required so it can dynamically refresh with conditionals
    /// </summary>
    public abstract class ContextConditionalComponent : ContextBindComponent
    {
        private static Logger log = Log.GetLoggerForClass(typeof(ContextConditionalComponent));

        /// <summary>
        /// Built once and cached, with null meaning not yet built. The build rewrites the condition
        /// operand fields, so it must not run twice; the early return in SetupBindString prevents
        /// that.
        /// </summary>
        private string mBindString;

        protected abstract ContextCondition[] AllConditions { get; }

        //context fallback if no matching condition results
        protected abstract object GetDefaultResult();

        protected abstract void SetResult(Context context, object value);

        public override string GetBindString()
        {
            // The base Start runs RefreshContext, which asks for the bind string before this
            // class's Start reaches SetupBindString, so it is built on demand here.
            if(mBindString == null)
            {
                SetupBindString();
            }

            return mBindString;
        }

        protected override void Start()
        {
            base.Start();
            SetupBindString();
        }

        private void SetupBindString()
        {
            if (mBindString != null)
            {
                return; 
            }

            StringBuilder builder = StringUtil.EmptyStringBuilder;
            foreach (ContextCondition cond in AllConditions)
            {
                // Only the two string kinds use string mode; every other kind compares as floats.
                cond.IsFloatCompare = cond.Condition != ContextConditionType.StringEquals && cond.Condition != ContextConditionType.StringNotEquals;
                // The literals start as the raw text; string-mode setup overwrites them, while
                // float mode leaves them as authored.
                cond.NonContextStr1 = cond.ContextValue1;
                cond.NonContextStr2 = cond.ContextValue2;
                if (cond.IsFloatCompare)
                {
                    // Outputs go back into the same fields: "5" gives a null key and x=5, while
                    // "[count]" gives the key "count" and x=0, and appends "[count]".
                    SetupOptionalBindFloat(builder, cond.ContextValue1, out cond.ContextValue1, out cond.NonContextFloats.x, 0f);
                    SetupOptionalBindFloat(builder, cond.ContextValue2, out cond.ContextValue2, out cond.NonContextFloats.y, 0f);
                }
                else
                {
                    SetupOptionalBindString(builder, cond.ContextValue1, out cond.ContextValue1, out cond.NonContextStr1);
                    SetupOptionalBindString(builder, cond.ContextValue2, out cond.ContextValue2, out cond.NonContextStr2);
                }
            }

            // Subclasses may append extra keys, such as bracketed result strings, before the
            // string is fixed.
            mBindString = SetupAdditionalBinds(builder).ToString();
        }

        protected virtual StringBuilder SetupAdditionalBinds(StringBuilder builder)
        {
            return builder;
        }

        protected override void UpdateValue(Context context)
        {
            //setupadditional binds isnt always called so make sure we have a bind
            if (mBindString == null)
            {
                SetupBindString();
            }

            ContextCondition[] conditions = AllConditions;
            // CheckCondition may advance i through an AndNext chain, so after the call i points at
            // the last condition examined. On success, an And chain therefore yields its final
            // member's value.
            for(int i = 0, n = conditions.Length; i < n; ++i)
            {
                if (CheckCondition(context, ref i))
                {
                    SetResult(context, conditions[i].ValueBoxed);
                    return;
                }
            }

            // Reached when no condition or chain passes, including when the list is empty.
            SetResult(context, GetDefaultResult());
        }

        /// <summary>
        /// Type tests run in order and the first match wins, so a UIButton gets isEnabled rather
        /// than reaching the Behaviour branch. Null entries are skipped; unsupported types are
        /// logged.
        /// </summary>
        protected void EnableUnityEngineObject(UnityEngine.Object obj, bool enabled)
        {
            if (obj == null)
            {
                return;
            }
            if (obj is UIButton)
            {
                ((UIButton)obj).isEnabled = enabled;
            }
            else if (obj is IContextConditionEnableable)
            {
                ((IContextConditionEnableable)obj).OnContextConditionEnabled(enabled);
            }
            else if (obj is GameObject)
            {
                NGUITools.SetActive((GameObject)obj, enabled);
            }
            else if (obj is Behaviour)
            {
                ((Behaviour)obj).enabled = enabled;
            }
            else if (obj is Collider)
            {
                ((Collider)obj).enabled = enabled;
            }
            else
            {
                log.Error("Unknown target type: ", obj.GetType().FullName);
            }
        }

        /// <summary>
        /// Example with A(AndNext), B, C: if A passes, index moves to 1 and B's result is returned.
        /// If A fails, index moves to 1 and the skip loop stops because B has no AndNext; false is
        /// returned and the caller's ++i tests C next.
        /// </summary>
        private bool CheckCondition(Context context, ref int index)
        {
            ContextCondition condition = AllConditions[index];

            bool result = false;
            //many conditions could be chained with oR
            //the first Condition in the chain to succeed sets the result
            if (condition.IsFloatCompare)
            {
                result = CheckConditionFloat(context, condition);
            }
            else
            {
                result = CheckStringCondition(context, condition);
            }

            //Result represents true omparison between two conditions
            if (condition.AndNext && index < AllConditions.Length - 1 )
            {
                //just skip all the conditions if first condition check fails

                if (!result)
                {
                    // Advances until a condition without AndNext, or the last one, which closes
                    // the chain; the caller's ++i then moves past it.
                    do
                    {
                        index++;
                    }
                    while (AllConditions[index].AndNext && index < AllConditions.Length - 1);
                }
                else
                {
                    index++;
                    //the previous condition was set to and with the next condition.
                    //the result is only true if the previous requirement was met,
                    //and this condition's requirement is met as well
                    return CheckCondition(context, ref index);
                }
            }

            return result;
        }

        /// <summary>
        /// A key that fails to resolve falls back to the literal cached at setup, and
        /// GetOptionalBindFloat logs a warning.
        /// </summary>
        private bool CheckConditionFloat(Context context, ContextCondition cond)
        {
            float value1 = GetOptionalBindFloat(context, cond.ContextValue1, cond.NonContextFloats.x);
            float value2 = GetOptionalBindFloat(context, cond.ContextValue2, cond.NonContextFloats.y);

            return cond.CheckFloatCondition(value1, value2);
        }

        private bool CheckStringCondition(Context context, ContextCondition cond)
        {
            var value1 = GetOptionalBindString(context, cond.ContextValue1, cond.NonContextStr1);
            var value2 = GetOptionalBindString(context, cond.ContextValue2, cond.NonContextStr2);
            // A key that exists but cannot be read as a string makes the condition false rather
            // than comparing against a fallback.
            if (value1 == null || value2 == null)
            {
                return false;
            }

            return cond.CheckStringCondition(value1, value2);
        }
    }

    /// <summary>
    /// When this context value is trueish it will enable all targets, 
    /// when false it will set the targets provided as "TargetsOpposite".
    /// When Default is true the object will be enabled when value is null or has no value.
    /// </summary>
    [AddComponentMenu("Context/Context Conditional Enabled")]
    public class ContextConditionalEnabledComponent : ContextConditionalComponent
    {
        /// <summary>
        /// Each condition's Value is the on/off state applied when it wins.
        /// </summary>
        [SerializeField]
        protected ContextConditionBool[] Conditions;

        //objects to disable && enable
        [SerializeField]
        private UnityEngine.Object[] Targets;

        //objects to enable && disable
        [SerializeField]
        private UnityEngine.Object[] TargetsOpposite;

        /// <summary>
        /// Used when no condition passes; true enables Targets and disables TargetsOpposite.
        /// </summary>
        [SerializeField]
        private bool Default = true;

        /// <summary>
        /// Raised after every result with the applied state, including the default.
        /// </summary>
        public event Action<bool> OnEnabled;

        protected override ContextCondition[] AllConditions { get { return Conditions; } }

        protected override object GetDefaultResult()
        {
            return Default;
        }

        protected override void Awake()
        {
            base.Awake();
        }

        protected override void SetResult(Context context, object value)
        {
            DebugUtils.Assert(value is bool);

            bool enabled = (bool)value;
            SetArrayActive(Targets, enabled);

            // TargetsOpposite always receives the negation of the state given to Targets.
            SetArrayActive(TargetsOpposite, !enabled);

            if(OnEnabled != null)
            {
                OnEnabled(enabled);
            }
        }

        private void SetArrayActive(UnityEngine.Object[] objs, bool enabled)
        {
            if (objs == null || objs.Length == 0)
            {
                return;//nothing to do
            }

            for (int i = objs.Length, n = 0; n < i; ++n)
            {
                EnableUnityEngineObject(objs[n], enabled);
            }
        }
    }

    /// <summary>
    /// Like the single-widget colour component, but it writes the chosen colour to every non-null
    /// widget in Targets and needs no widget on this object.
    /// </summary>
    [AddComponentMenu("Context/Context Conditional Colour (Multi Target)")]
    public class ContextConditionalMultiTargetColorComponent : ContextConditionalComponent
    {
        [SerializeField]
        protected ContextConditionColor[] Conditions;

        [SerializeField]
        protected Color Default;

        [SerializeField]
        protected UIWidget[] Targets;

        protected override ContextCondition[] AllConditions { get { return Conditions; } }

        protected override object GetDefaultResult()
        {
            return Default;
        }

        protected override void SetResult(Context context, object value)
        {
            DebugUtils.Assert(value is Color);
            Color color = (Color)value;
            for (int i = Targets.Length, n = 0; n < i; ++n)
            {
                if(Targets[n] != null)
                {
                    Targets[n].color = color;
                }
            }
        }
    }

    /// <summary>
    /// Each condition names a set of objects. The winning set is enabled, and every other object
    /// named by any condition or by Default is disabled.
    /// </summary>
    [AddComponentMenu("Context/Context Conditional Multi-Target Enabled")]
    public class ContextConditionalMultiTargetEnabledComponent : ContextConditionalComponent
    {
        [SerializeField]
        private ContextConditionTargets[] Conditions;

        [SerializeField]
        private UnityEngine.Object[] Default;

        /// <summary>
        /// Union of all conditions' Targets and Default, without duplicates, built on first use and
        /// never rebuilt.
        /// </summary>
        private List<UnityEngine.Object> mUniqueObjects;

        private List<UnityEngine.Object> UniqueObjects
        {
            get
            {
                if (mUniqueObjects == null)
                {
                    mUniqueObjects = new List<UnityEngine.Object>();
                    foreach (var condition in Conditions)
                    {
                        foreach (var obj in condition.Targets)
                        {
                            if (!mUniqueObjects.Contains(obj))
                            {
                                mUniqueObjects.Add(obj);
                            }
                        }
                    }

                    foreach (var obj in Default)
                    {
                        if (!mUniqueObjects.Contains(obj))
                        {
                            mUniqueObjects.Add(obj);
                        }
                    }
                }

                return mUniqueObjects;
            }
        }

        protected override ContextCondition[] AllConditions { get { return Conditions; } }

        protected override void Awake()
        {
            base.Awake();
        }

        protected override object GetDefaultResult()
        {
            return Default;
        }

        protected override void SetResult(Context context, object value)
        {
            DebugUtils.Assert(value is UnityEngine.Object[], "Expected UnityEngine.Object[] type got: ", value == null ? "null" : value.GetType().FullName);

            // Example: conditions {A,B} and {C} with an empty Default. If {C} wins, C is enabled
            // and A and B are disabled; if nothing wins, A, B and C are all disabled.
            UnityEngine.Object[] reversedObjects = (UnityEngine.Object[])value;
            if (reversedObjects != null && reversedObjects.Length > 0)
            {
                //enable all specified objects
                foreach (var target in reversedObjects)
                {
                    EnableUnityEngineObject(target, true);
                }
                
                //disable all objects not specified (but present within any of the conditionals)
                foreach (var target in UniqueObjects)
                {
                    // Contains here is the LINQ array search, so this check scans the winning set
                    // once per unique object.
                    if (!reversedObjects.Contains(target))
                    {
                        EnableUnityEngineObject(target, false);
                    }
                }
            }
            else
            {
                //disable all objects present within any of the conditionals
                foreach (var target in UniqueObjects)
                {
                    EnableUnityEngineObject(target, false);
                }
            }
        }
    }

    /// <summary>
    /// Same true/false scheme as the enabled component, but it sets ButtonEnabled on
    /// MultiStateButton targets and raises no event.
    /// </summary>
    [AddComponentMenu("Context/Context Conditional Multistate Switch")]
    public class ContextConditionalMultistateSwitch : ContextConditionalComponent
    {
        [SerializeField]
        protected ContextConditionBool[] Conditions;

        //objects to enable && disable
        [SerializeField]
        private MultiStateButton[] Targets;

        [SerializeField]
        private MultiStateButton[] TargetsOpposite;

        [SerializeField]
        private bool Default = true;

        private static Logger log = Log.GetLoggerForClass(typeof(ContextConditionalMultistateSwitch));

        protected override ContextCondition[] AllConditions { get { return Conditions; } }

        protected override object GetDefaultResult()
        {
            return Default;
        }

        protected override void SetResult(Context context, object value)
        {
            DebugUtils.Assert(value is bool);

            bool enabled = (bool)value;
            SetArrayActive(Targets, enabled);

            SetArrayActive(TargetsOpposite, !enabled);
        }

        private void SetArrayActive(UnityEngine.Object[] objs, bool enabled)
        {
            if (objs == null || objs.Length == 0)
            {
                return;//nothing to do
            }

            for (int i = objs.Length, n = 0; n < i; ++n)
            {
                // Null entries are skipped.
                if (objs[n] != null)
                {
                    if (objs[n] is MultiStateButton)
                    {
                        ((MultiStateButton)objs[n]).ButtonEnabled = enabled;
                    }
                    else
                    {
                        log.Error("Target type not MultiStateButton : ", objs[n].GetType().Name);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sets the UISprite's spriteName to the winning string, after context.Process. Result strings
    /// containing brackets are added to the bind string, so changes to them also trigger updates.
    /// </summary>
    [RequireComponent(typeof(UISprite))]
    [AddComponentMenu("Context/Context Conditional Sprite")]
    public class ContextConditionalSpriteComponent : ContextConditionalComponent
    {
        [SerializeField]
        protected ContextConditionString[] Conditions;

        [SerializeField]
        protected string Default;

        protected override ContextCondition[] AllConditions{ get{ return Conditions; }}

        protected override object GetDefaultResult()
        {
            return Default;
        }

        protected override StringBuilder SetupAdditionalBinds(StringBuilder builder)
        {
            for(int i = Conditions.Length, n = 0; n < i; ++n)
            {
                ContextConditionString cond = Conditions[n];
                // Any value containing both '[' and ']' is appended whole, e.g. "icon_[type]" adds
                // that entire text to the bind string.
                if(cond.Value.Contains("[") && cond.Value.Contains("]"))
                {
                    builder.Append(cond.Value);
                }
            }

            if (Default.Contains("[") && Default.Contains("]"))
            {
                builder.Append(Default);
            }

            return base.SetupAdditionalBinds(builder);
        }

        private UISprite mSprite;

        protected override void SetResult(Context context, object value)
        {
            DebugUtils.Assert(value is string);
            if (mSprite == null)
            {
                mSprite = GetComponent<UISprite>();
                DebugUtils.Assert(mSprite != null);
            }

            mSprite.spriteName = context.Process((string)value);
        }
    }

    /// <summary>
    /// Same flow as the sprite component, but the result is written to UILabel.text.
    /// </summary>
    [RequireComponent(typeof(UILabel))]
    [AddComponentMenu("Context/Context Conditional String")]
    public class ContextConditionalStringComponent : ContextConditionalComponent
    {
        [SerializeField]
        protected ContextConditionString[] Conditions;

        [SerializeField]
        protected string Default;

        protected override ContextCondition[] AllConditions { get { return Conditions; } }

        protected override object GetDefaultResult()
        {
            return Default;
        }

        protected override StringBuilder SetupAdditionalBinds(StringBuilder builder)
        {
            for (int i = Conditions.Length, n = 0; n < i; ++n)
            {
                ContextConditionString cond = Conditions[n];
                if (cond.Value.Contains("[") && cond.Value.Contains("]"))
                {
                    builder.Append(cond.Value);
                }
            }

            if (Default.Contains("[") && Default.Contains("]"))
            {
                builder.Append(Default);
            }

            return base.SetupAdditionalBinds(builder);
        }

        private UILabel mLabel;
        protected override void SetResult(Context context, object value)
        {
            DebugUtils.Assert(value is string);
            if (mLabel == null)
            {
                mLabel = GetComponent<UILabel>();
                DebugUtils.Assert(mLabel != null);
            }

            mLabel.text = context.Process((string)value);
        }
    }

    /// <summary>
    /// Plays the winning condition's tweeners, or the Default set, from the start, and can
    /// optionally stop and rewind the rest.
    /// </summary>
    public sealed class ContextConditionalTween : ContextConditionalComponent
    {
        [SerializeField]
        private ContextConditionTween[] Conditions;

        [SerializeField]
        private UITweener[] Default;

        private List<UITweener> mAllTweeners;
        private List<UITweener> AllTweeners
        {
            get
            {
                // Only non-null tweeners from the conditions are gathered, once; Default's
                // tweeners are not included, so the reset pass only touches tweeners named by some
                // condition.
                if(mAllTweeners == null || mCachedTweensDirty)
                {
                    mAllTweeners = new List<UITweener>();
                    mCachedTweensDirty = false;
                    foreach(ContextConditionTween condition in Conditions)
                    {
                        foreach(UITweener t in condition.Value)
                        {
                            if(t != null && !mAllTweeners.Contains(t))
                            {
                                mAllTweeners.Add(t);
                            }
                        }
                    }
                }

                return mAllTweeners;
            }
        }

        /// <summary>
        /// When set, every tweener in AllTweeners is disabled on each result; those that were
        /// running and are not in the new set are rewound first.
        /// </summary>
        [SerializeField]
        private bool ResetInactiveTweenersOnChange = true;

        /// <summary>
        /// When set, selected tweeners restart even if already playing; when off, only disabled
        /// ones restart.
        /// </summary>
        [SerializeField]
        private bool ResetActiveTweenersOnChange = true;

        private bool mCachedTweensDirty = true;

        protected override ContextCondition[] AllConditions { get { return Conditions; } }

        protected override object GetDefaultResult()
        {
            return Default;
        }

        protected override void SetResult(Context context, object value)
        {
            DebugUtils.Assert(value is UITweener[]);
            UITweener[] tweeners = value as UITweener[];
            //disable the ones that aren't active
            if(ResetInactiveTweenersOnChange)
            {
                foreach (UITweener tween in AllTweeners)
                {
                    //restart the previous one if desired.
                    if (tween.enabled)
                    {
                        // A selected tweener is disabled here without rewinding. The play loop
                        // then finds it disabled and restarts it, so with this option on every
                        // selected tweener restarts.
                        if (tweeners == null || !tweeners.Contains(tween))
                        {
                            tween.ResetToBeginning();
                        }
                    }

                    tween.enabled = false;
                }
            }

            //enable the ones that are active
            if(tweeners != null)
            {
                foreach (var tween in tweeners)
                {
                    if (tween != null)
                    {
                        if (!tween.enabled || ResetActiveTweenersOnChange)
                        {
                            tween.ResetToBeginning();
                            tween.PlayForward();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Resizes the UIWidget on this object to the winning Vector2, with x as width and y as height.
    /// </summary>
    [AddComponentMenu("Context/Context Conditional Widget Size")]
    [RequireComponent(typeof(UIWidget))]
    public sealed class ContextConditionalWidgetSize : ContextConditionalComponent
    {
        private static Logger log = Log.GetLoggerForClass(typeof (ContextConditionalWidgetSize));

        [SerializeField]
        private ContextConditionVector2[] Conditions;

        [SerializeField]
        private Vector2 Default = new Vector2(0,0);

        protected override ContextCondition[] AllConditions { get { return Conditions; } }

        protected override object GetDefaultResult()
        {
            return Default;
        }

        private UIWidget mWidget;
        protected override void SetResult(Context context, object value)
        {
            DebugUtils.Assert(value is Vector2);
            Vector2 result = (Vector2)value;
            if (mWidget == null)
            {
                mWidget = GetComponent<UIWidget>();

                // mWidget stays null on failure, so each later result retries the lookup and logs
                // again.
                if(mWidget == null)
                {
                    log.Error("Unable to find widget on game object: ", StringUtil.EmptyStringBuilder.AppendHierarchy(gameObject, '/').ToString());
                    return;
                }
            }

            // Components are truncated toward zero, e.g. (10.7, 5.2) gives width 10 and height 5.
            mWidget.width = (int)result.x;
            mWidget.height = (int)result.y;
        }
    }
}
