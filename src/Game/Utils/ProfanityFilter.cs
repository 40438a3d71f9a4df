using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Lib.Core.Logging;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.Utils
{
	// Screens what players type: masks profane words in messages shown to others, rejects profane
	// names, and checks names character by character as they are typed (the UIInput.onValidate
	// callbacks: return the character to accept it, '\0' to refuse it). The word list is the text
	// asset WORD_LIST_PATH, one word a line, loaded by Init.
	public class ProfanityFilter : Singleton<ProfanityFilter>
	{
		private static Logger log = Log.GetLoggerForClass(typeof(ProfanityFilter));

		public const string WORD_LIST_PATH = "config/profanity/ProfanityList";

		private List<string> mWords = new List<string>();
		private Regex mWordPattern;

		public void Init()
		{
			mWords = new List<string>();
			TextAsset asset = Resources.Load<TextAsset>(WORD_LIST_PATH);
			if (asset == null)
			{
				log.Error("Profanity word list not found: ", WORD_LIST_PATH);
			}
			else
			{
				foreach (string line in asset.text.Split('\n'))
				{
					string word = line.Trim().ToLowerInvariant();
					if (word.Length > 0)
					{
						mWords.Add(word);
					}
				}
			}
			mWordPattern = null;
			if (mWords.Count > 0)
			{
				string[] escaped = new string[mWords.Count];
				for (int i = 0; i < mWords.Count; ++i)
				{
					escaped[i] = Regex.Escape(mWords[i]);
				}
				// whole words and their plain inflections (fucking, shits)
				mWordPattern = new Regex("\\b(" + string.Join("|", escaped) + ")[a-z]*\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
			}
			log.Info("Profanity filter loaded ", mWords.Count, " words");
		}

		// each profane word of a message is replaced by asterisks of its length
		public string FilterMessage(string message)
		{
			if (string.IsNullOrEmpty(message) || mWordPattern == null)
			{
				return message;
			}
			return mWordPattern.Replace(message, m => new string('*', m.Length));
		}

		// characters a bookmark name may not hold, and profane words, become the replacement
		public string ReplaceProfaneBookmarkCharacters(string name, string replacement)
		{
			if (string.IsNullOrEmpty(name))
			{
				return name;
			}
			StringBuilder sb = new StringBuilder(name.Length);
			foreach (char c in name)
			{
				if (IsBookmarkCharacter(c))
				{
					sb.Append(c);
				}
				else
				{
					sb.Append(replacement);
				}
			}
			string result = sb.ToString();
			if (mWordPattern != null)
			{
				result = mWordPattern.Replace(result, replacement);
			}
			return result;
		}

		public bool IsAcceptableBaseName(string name)
		{
			if (string.IsNullOrEmpty(name) || name.Trim().Length != name.Length)
			{
				return false;
			}
			for (int i = 0; i < name.Length; ++i)
			{
				if (!IsNameCharacter(name[i], i == 0 ? '\0' : name[i - 1]))
				{
					return false;
				}
			}
			return !ContainsProfanity(name);
		}

		public char ValidatePlayerNameCharacter(StringBuilder text, int charIndex, char addedChar)
		{
			return IsNameCharacter(addedChar, Previous(text, charIndex)) ? addedChar : '\0';
		}

		public char ValidateFleetNameCharacter(StringBuilder text, int charIndex, char addedChar)
		{
			return IsTextCharacter(addedChar, Previous(text, charIndex)) ? addedChar : '\0';
		}

		public char ValidateBookmarkNameCharacter(StringBuilder text, int charIndex, char addedChar)
		{
			return IsBookmarkCharacter(addedChar) && IsTextCharacter(addedChar, Previous(text, charIndex)) ? addedChar : '\0';
		}

		public bool IsBadAllianceNameInput(char addedChar, char previousChar)
		{
			return !IsNameCharacter(addedChar, previousChar);
		}

		// tags: letters and digits, single dashes between them
		public bool IsBadAllianceTagInput(char addedChar, char previousChar)
		{
			if (char.IsLetterOrDigit(addedChar))
			{
				return false;
			}
			return addedChar != '-' || previousChar == '\0' || previousChar == '-';
		}

		public bool IsBadAllianceDescriptionInput(char addedChar)
		{
			return char.IsControl(addedChar) && addedChar != '\n';
		}

		public bool IsBadAllianceName(string name)
		{
			return !IsAcceptableBaseName(name);
		}

		public bool IsBadAllianceTag(string tag)
		{
			if (string.IsNullOrEmpty(tag) || tag[tag.Length - 1] == '-')
			{
				return true;
			}
			for (int i = 0; i < tag.Length; ++i)
			{
				if (IsBadAllianceTagInput(tag[i], i == 0 ? '\0' : tag[i - 1]))
				{
					return true;
				}
			}
			return ContainsProfanity(tag);
		}

		// a profane word anywhere in a name, also run together with other letters ("xFUCKx")
		private bool ContainsProfanity(string text)
		{
			StringBuilder letters = new StringBuilder(text.Length);
			foreach (char c in text)
			{
				if (char.IsLetter(c))
				{
					letters.Append(char.ToLowerInvariant(c));
				}
			}
			string squeezed = letters.ToString();
			foreach (string word in mWords)
			{
				if (squeezed.Contains(word))
				{
					return true;
				}
			}
			return false;
		}

		private static char Previous(StringBuilder text, int charIndex)
		{
			return charIndex > 0 && charIndex <= text.Length ? text[charIndex - 1] : '\0';
		}

		// names: letters, digits, '_' and '-', single spaces between words
		private static bool IsNameCharacter(char c, char previous)
		{
			if (char.IsLetterOrDigit(c) || c == '_' || c == '-')
			{
				return true;
			}
			return c == ' ' && previous != '\0' && previous != ' ';
		}

		// free text (fleet and bookmark names): printable characters, no markup brackets,
		// single spaces between words
		private static bool IsTextCharacter(char c, char previous)
		{
			if (c == ' ')
			{
				return previous != '\0' && previous != ' ';
			}
			return !char.IsControl(c) && !char.IsWhiteSpace(c) && c != '[' && c != ']';
		}

		// bookmark names travel as one token of the base protocol and are shown in chat links
		private static bool IsBookmarkCharacter(char c)
		{
			return char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_' || c == '\'' || c == '.' || c == '!' || c == '?' || c == '#';
		}
	}
}
