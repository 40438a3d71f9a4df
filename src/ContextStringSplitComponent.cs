/*
 * Splits one context-bound string across a fixed set of labels. Each UpdateValue runs SourceText
 * through the context and optionally sanitises it with profanity filtering. When the result
 * differs from the last processed text, it splits on mSplitCharacter and writes one piece to each
 * label. SetText swaps the source text, which is also the bind string, and forces a full rebind.
 */
using UnityEngine;

using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Components;

[AddComponentMenu("Context/Context String Split Component")]
public class ContextStringSplitComponent : ContextBindComponent
{
    [HideInInspector]
    [SerializeField]
    private string SourceText = string.Empty;

    [SerializeField]
    private bool SanitiseValue;

    [SerializeField]
    private UILabel[] mLabels;

    [SerializeField]
    private string mSplitCharacter;

    /// <summary>
    /// Last processed text, so an unchanged value skips the split and label writes.
    /// </summary>
    string mPreviousValue = string.Empty;

    public void SetText(string value)
    {
        SourceText = value;
        ForceFullRebind();
    }

    public string GetText()
    {
        return SourceText;
    }

    #region Overidden behaviours
    public override string GetBindString()
    {
        return SourceText;
    }

    protected override void UpdateValue(Lib.Engine.GameData.Context context)
    {
        string processedText = context.Process(SourceText);
        if (SanitiseValue)
        {
            processedText = StringUtil.SanitiseUserStringForDisplay(processedText, filterProfanity: true);
        }

        if (processedText != mPreviousValue)
        {
            // char.Parse throws unless mSplitCharacter is exactly one character; e.g. "a|b|c"
            // split on '|' gives three pieces.
            string[] strings = processedText.Split(char.Parse( mSplitCharacter));

            // The piece count must equal the label count exactly; otherwise no label changes and
            // an error is logged.
            if (strings.Length == mLabels.Length)
            {
                for (int i = 0; i < mLabels.Length; ++i)
                {
                    mLabels[i].text = strings[i];
                }
            }
            else
            {
                log.Error("String Split Length (" , strings.Length , ") doesn't match Label Length (" , mLabels.Length , ")");
            }
        }

        // Updated even after a length mismatch, so the same text does not log again until it
        // changes.
        mPreviousValue = processedText;
    }
    #endregion

    #region Helpers
    private static Logger log = Log.GetLoggerForClass(typeof(ContextStringSplitComponent));
    #endregion
}
