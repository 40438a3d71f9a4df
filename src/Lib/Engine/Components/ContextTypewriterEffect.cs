/*
 * Types out a context-bound UILabel's text one visible character at a time while keeping NGUI
 * colour tags intact. UpdateValue runs the SourceText template through the Context and splits the
 * result into groups of opening tag, text and closing tag. It then starts TypingMessageCoroutine
 * by name, and the coroutine rebuilds the text group by group with a delay after each non-space
 * character and a typing sound while it runs. ForceComplete jumps straight to the full text.
 * mIsTyping, mMessageFormatGroups and the tracked sound object are shared by these paths, and each
 * path that restarts or ends typing stops the running coroutine first.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Lib.Engine.Audio;
using Lib.Engine.GameData;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Logging;

namespace Lib.Engine.Components
{
    [AddComponentMenu("Context/Context Typewriter")]
    [RequireComponent(typeof(UILabel))]
    public class ContextTypewriterEffect : ContextBindComponent
    {
        private struct FormattedMessageGroup
        {
            public string Before { get; set; }
            public string Msg    { get; set; }
            public string After  { get; set; }
        }


        /// <summary>
        /// Coroutines are started and stopped by this name, so it must match the
        /// TypingMessageCoroutine method name; Unity's StopCoroutine(string) only stops coroutines
        /// started with the string overload.
        /// </summary>
        private const string TYPE_COROUTINE = "TypingMessageCoroutine";
        private UILabel mLabel = null;

        /// <summary>
        /// Length of the processed message; it sizes the coroutine's StringBuilder.
        /// </summary>
        private int mFullMsgLength;
        private bool mIsTyping = false;
        private SoundInitParams mSoundInitParams_Text;
        private SoundObject mTypingSoundObject;

        /// <summary>
        /// Matches an NGUI tag pair such as "[ff0000]Hi[-]": group 1 is a bracketed alphanumeric
        /// opening tag, group 2 the text up to the next '[', and group 3 the next bracketed token,
        /// so a match ends at the first '[' after the opening tag.
        /// </summary>
        private Regex mNGUIFormatting = new Regex(@"(\[[0-9a-zA-Z]*\])([^\[]*)(\[[^\]]*\])");
        /// <summary>
        /// Ordered pieces that together reproduce the processed message exactly; UpdateValue fills
        /// it, and the coroutine and ForceComplete read it.
        /// </summary>
        private List<FormattedMessageGroup> mMessageFormatGroups = new List<FormattedMessageGroup>();


        [SerializeField]
        private string SourceText = string.Empty;

        [SerializeField]
        private float TimeBetweenCharacters = 0.5f;

        public event Action OnTypingStarted;
        public event Action OnTypingCompleted;


        public bool IsTyping
        {
            get
            {
                return mIsTyping;
            }
        }

        private UILabel Label
        {
            get
            {
                if(mLabel == null)
                {
                    mLabel = GetComponent<UILabel>();
                }

                return mLabel;
            }
        }


        public override string GetBindString()
        {
            return SourceText;
        }

        /// <summary>
        /// OnPlay callback: remembers the playing instance so StartTextTypingSound does not start
        /// another while it is alive.
        /// </summary>
        private void OnTextSoundPlayed(SoundObject so)
        {
            mTypingSoundObject = so;
        }

        /// <summary>
        /// Clears the reference only if the disposed sound is the tracked one, so an older
        /// instance's disposal cannot drop a newer one.
        /// </summary>
        private void OnTypeSoundDisposed(SoundObject so)
        {
            if(mTypingSoundObject == so)
            {
                mTypingSoundObject = null;
            }
        }

        /// <summary>
        /// Loads the "uitext" parameters and registers both callbacks on the first call only. Play
        /// is issued only while no instance is tracked, so calling this once per character does not
        /// stack sounds.
        /// </summary>
        private void StartTextTypingSound()
        {
            if(mSoundInitParams_Text == null)
            {
                mSoundInitParams_Text = Singleton<AudioEngine>.Inst.GetSoundFromBankName("uitext");
                mSoundInitParams_Text.OnPlay.Add(OnTextSoundPlayed);
                mSoundInitParams_Text.OnDispose.Add(OnTypeSoundDisposed);
            }

            if(mTypingSoundObject == null)
            {
                Singleton<AudioEngine>.Inst.Play(mSoundInitParams_Text);
            }
        }

        /// <summary>
        /// Fades the tracked sound and drops the reference at once rather than waiting for the
        /// dispose callback.
        /// </summary>
        private void StopTextTypingSound()
        {
            if(mTypingSoundObject != null)
            {
                mTypingSoundObject.FadeOut();
                mTypingSoundObject = null;
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            StopAllCoroutines();

            mIsTyping = false;
            StopTextTypingSound();
        }

        /// <summary>
        /// Disabling the object stops its coroutines but leaves mIsTyping true, so re-enabling
        /// restarts typing from the beginning; the coroutine itself clears the label.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();

            if (mIsTyping == true)
            {
                StopCoroutine(TYPE_COROUTINE);
                StartCoroutine(TYPE_COROUTINE);
            }
        }

        /// <summary>
        /// Does nothing unless typing is in progress. Rebuilds the whole message from the groups in
        /// the shared builder from StringUtil.EmptyStringBuilder and raises OnTypingCompleted, as a
        /// natural finish would.
        /// </summary>
        public void ForceComplete()
        {
            if(!mIsTyping)
            {
                return;
            }

            StopCoroutine(TYPE_COROUTINE);
            mIsTyping = false;
            StopTextTypingSound();

            StringBuilder sb = StringUtil.EmptyStringBuilder;
            int len = mMessageFormatGroups.Count;

            for(int g = 0; g < len; ++g)
            {
                FormattedMessageGroup group = mMessageFormatGroups[g];
                sb.Append(group.Before);
                sb.Append(group.Msg);
                sb.Append(group.After);
            }

            Label.text = sb.ToString();

            if(OnTypingCompleted != null)
            {
                OnTypingCompleted();
            }
        }


        /// <summary>
        /// Runs on rebind: cancels any typing in progress, processes and HTML-decodes the template,
        /// splits it into format groups, then starts typing anew.
        /// </summary>
        protected override void UpdateValue(Context context)
        {
            StopCoroutine(TYPE_COROUTINE);
            mIsTyping = false;
            StopTextTypingSound();

            Label.text = string.Empty;
            string parsedMsg = UILabel.ConvertHTMLEncoding(context.Process(SourceText));
            mFullMsgLength = parsedMsg.Length;

            MatchCollection formattedMsgs = mNGUIFormatting.Matches(parsedMsg);
            mMessageFormatGroups.Clear();

            // We are going to ignore spaces and formatted characters in the 
            // typewriter effect, so large blocks of text will be output at once.
            int endOfLastMatch = 0;
            // Text before each match, and after the last one, becomes its own group with empty
            // tags; e.g. "Hi [ff0000]you[-]!" gives "Hi ", then ("[ff0000]", "you", "[-]"), then
            // "!".
            foreach(Match match in formattedMsgs)
            {
                // Include unformatted text
                if(match.Index > endOfLastMatch)
                {
                    mMessageFormatGroups.Add(new FormattedMessageGroup()
                    {
                        Before = string.Empty,
                        Msg    = parsedMsg.Substring(endOfLastMatch, match.Index - endOfLastMatch),
                        After  = string.Empty
                    });
                }

                mMessageFormatGroups.Add(new FormattedMessageGroup()
                {
                    Before = match.Groups[1].Value,
                    Msg    = match.Groups[2].Value,
                    After  = match.Groups[3].Value
                });

                endOfLastMatch = match.Index + match.Length;
            }

            if(endOfLastMatch < parsedMsg.Length)
            {
                mMessageFormatGroups.Add(new FormattedMessageGroup()
                {
                    Before = string.Empty,
                    Msg    = parsedMsg.Substring(endOfLastMatch),
                    After  = string.Empty
                });
            }

            StartCoroutine(TYPE_COROUTINE);
        }


        /// <summary>
        /// The first character appears only after one full delay; OnTypingStarted fires before
        /// mIsTyping is set.
        /// </summary>
        private IEnumerator TypingMessageCoroutine()
        {
            // Micro-optimization
            WaitForSeconds waitCommand = new WaitForSeconds(TimeBetweenCharacters);

            if(OnTypingStarted != null)
            {
                OnTypingStarted();
            }

            mIsTyping = true;
            Label.text = string.Empty;

            yield return waitCommand;

            // maxCapacity is the full message length, raised to 1 because StringBuilder needs a
            // positive maximum; the builder never grows past it because the groups add up to
            // exactly that message.
            StringBuilder builder = new StringBuilder(mFullMsgLength, Math.Max(mFullMsgLength, 1));

            int len = mMessageFormatGroups.Count;
            for(int gIdx = 0; gIdx < len; ++gIdx)
            {
                FormattedMessageGroup group = mMessageFormatGroups[gIdx];
                // Before and After are written first, so every shown prefix is already closed:
                // "[ff0000][-]", then "[ff0000]H[-]", then "[ff0000]Hi[-]".
                builder.Append(group.Before);
                builder.Append(group.After);

                int afterLen = group.After.Length;
                int msgLen = group.Msg.Length;
                for(int chIdx = 0; chIdx < msgLen; ++chIdx)
                {
                    // Strips the closing tag, appends the next character, and puts the tag back
                    // after it.
                    builder.Length -= afterLen;
                    builder.Append(group.Msg[chIdx]);
                    builder.Append(group.After);

                    // Spaces are appended without updating the label or waiting, so they appear
                    // together with the next visible character.
                    if(group.Msg[chIdx] != ' ')
                    {
                        // The sound starts only once the label already shows text, so the first
                        // character is silent.
                        if(Label.text != string.Empty)
                        {
                            StartTextTypingSound();
                        }

                        Label.text = builder.ToString();
                        yield return waitCommand;
                    }
                }
            }

            // Reached only when every group has been typed; ForceComplete and UpdateValue stop the
            // coroutine earlier and do this cleanup themselves.
            mIsTyping = false;
            StopTextTypingSound();

            if(OnTypingCompleted != null)
            {
                OnTypingCompleted();
            }
        }
    }
}
