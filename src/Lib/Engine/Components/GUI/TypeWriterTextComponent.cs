/*
 * Reveals a UILabel's text over successive frames in one of two styles. Write stores the target
 * and sets mTyping; Update then calls Decrypt or TypeWrite once per frame until that method
 * finishes and clears mTyping. Decrypt shows the full-length text with unrevealed positions as
 * random digits and fixes one more position per frame, left to right. Typewriter appends one
 * character per frame, followed by an underscore cursor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.GameData;


namespace Lib.Engine.Components.GUI
{
    [RequireComponent( typeof ( UILabel ) )]
    public class TypeWriterTextComponent : MonoBehaviour
    {
        public enum Style
        {
            Typewriter,
            Decrypt
        }

        public Style WriterStyle = Style.Decrypt;

        private UILabel mTooltipLabel;
        private bool mTyping = false;

        private string targetString;
        private string currentString;

        List<int> charsToDecrypt;

        /// <summary>
        /// Digits used as the scramble characters in Decrypt.
        /// </summary>
        private static List<char> CharList = new List<char>() {'0', '1', '2', '3', '4', '5', '6', '7', '8', '9'};

        List<char> CurrentStringList;

        public bool IsTyping
        {
            get
            {
                return mTyping;
            }
        }

        public void Awake()
        {
            mTooltipLabel = GetComponent<UILabel>();
            mTooltipLabel.text = string.Empty;
        }

        public void Write(string value)
        {
            mTooltipLabel.text = string.Empty;
            targetString = value;
            currentString = string.Empty;

            if(WriterStyle == Style.Decrypt)
            {
                currentString = string.Empty;

                CurrentStringList = new List<char>();

                charsToDecrypt = new List<int>();
                for(int i=0; i < value.Length; ++i)
                {
                    charsToDecrypt.Add(i);

                    CurrentStringList.Add(CharList[UnityEngine.Random.Range(0, CharList.Count)]);
                }

                // The plain text shows until the first Update replaces it with the scrambled
                // version.
                mTooltipLabel.text = value;
            }

            mTyping = true;

        }

        private void Update()
        {
            if(mTyping)
            {
                if(WriterStyle == Style.Decrypt)
                {
                    Decrypt();
                }
                else if(WriterStyle == Style.Typewriter)
                {
                    TypeWrite();
                }
            }
        }

        /// <summary>
        /// Each frame rerolls every position still in charsToDecrypt and shows the rest as the
        /// target; removing index 0 reveals one character per frame from the left. E.g. "abc" shows
        /// three frames with scrambled characters, then a fourth frame shows the plain text and
        /// stops.
        /// </summary>
        private void Decrypt()
        {
            if(charsToDecrypt.Count > 0)
            {
                currentString = string.Empty;

                for(int i=0; i < targetString.Length; ++i)
                {
                    if(charsToDecrypt.Contains(i))
                    {
                        CurrentStringList[i] = CharList[UnityEngine.Random.Range(0, CharList.Count)];
                    }
                    else
                    {
                        CurrentStringList[i] = targetString[i];
                    }

                    currentString = StringUtil.EmptyStringBuilder.Append(currentString).Append(CurrentStringList[i]).ToString();
                }

                mTooltipLabel.text = currentString;

                charsToDecrypt.RemoveAt(0);

            }
            else
            {
                mTooltipLabel.text = targetString;

                mTyping = false;
            }
        }

        /// <summary>
        /// Consumes targetString from the front, so once typing ends it is empty and only
        /// currentString holds the text; an empty input finishes on the first frame.
        /// </summary>
        private void TypeWrite()
        {
            if(targetString.Length > 0)
            {
                currentString = StringUtil.EmptyStringBuilder.Append(currentString).Append(targetString[0]).ToString();
                mTooltipLabel.text = StringUtil.EmptyStringBuilder.Append(currentString).Append('_').ToString();
                targetString = targetString.Substring(1);
            }
            else
            {
                mTooltipLabel.text = currentString;
                mTyping = false;
            }

        }

    }
}
