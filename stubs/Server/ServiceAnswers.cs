// Stand-in for the game's servers: the table of plain answers the services (gateway, base, sector, hydra, framework) give.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs.Server
{
	/// <summary>
	/// The answers of the services, read from a data file. Each line is "service|key|answer". A received message's
	/// tokens are its words, split at spaces and commas ("c 200 m,4,6,0" has six). The key is the message's first
	/// tokens ("alli mngr get_full", "*" for any token; the longest key that matches wins), with "/N" to match only
	/// messages of N tokens.
	/// In the answer, {1}, {2}... are the message's tokens, {player} is the player id, {new} a fresh instance id and
	/// {time+S} the Unix time S seconds from now; an answer "@service text" goes out on that service ("@sector:map text" to
	/// that map of the sector).
	/// {N-} in the answer is the message from its token N on, as received (with its spaces and commas); {N-|K} is the
	/// K-th field (from 0) of it split at '|' ({N-:K} at ':'); {*service} is the answers of all the lines of a service
	/// (one that only learned lines fill, say), joined with commas ({*:service}: with ':'), and {#service} their number;
	/// "~K text" after the service takes only the lines whose key's field K (split at ':') holds the text, "=K text" those
	/// whose field K is the text (letters in any case, '_' as a space); {64:text} is the text (its placeholders put in
	/// first) as one token, its UTF-8 bytes in base64, as the base sends a free text ("s64"). The braces of a received
	/// text are never a placeholder's: they go out as they came.
	/// A message with no line gets no answer.
	/// An answer "&amp;key|answer" is not sent: the table learns the line "service|key|answer" (its placeholders put in now;
	/// "{&amp;" in it stands for "{", a placeholder of the learned line), which goes ahead of the table's lines of as many
	/// tokens; "&amp;+key|answer" learns a line whose answers go out besides those of the line that wins; "&amp;key|" (or
	/// "&amp;+key|") with no answer forgets the line of that key; "&amp;@service key|answer" learns it for another service.
	/// An answer "&gt;message" is replaced by the table's answers to that message (one that goes out late or to another service
	/// or map, "+S @sector:map &gt;message", when it goes out: GatewaySession); "=name value" is not sent: it sets the
	/// value that "{=name}" stands for (put in after the tokens, so "{=invite.{1}}" works), which the lines of the service
	/// "=" give at the start. An answer "+S text" goes out S seconds later, "-name" withdraws those named so
	/// ("+S:name text") that have not gone out, and "!name" sends them at once (GatewaySession). A message that the
	/// server pushes (StandInServer.SendBaseMessage, SendHydraMessage) is offered to the lines of the service "push",
	/// which may learn or set values but send nothing.
	/// </summary>
	public sealed class ServiceAnswers
	{
		private static readonly char[] TOKEN_SEPARATORS = new char[] { ' ', ',' };
		private static readonly Regex TIME = new Regex(@"\{time(?:\+(\d+))?\}");
		private static readonly Regex REST = new Regex(@"\{(\d+)-(?:([|:])(\d+))?\}");
		private static readonly Regex ALL = new Regex(@"\{([*#])(:?)([^{}\s~=:]+)(?:([~=])(\d+) ([^{}]*))?\}");
		private static readonly Regex VALUE = new Regex(@"\{=([^{}\s]+)\}");
		private static readonly Regex BASE64 = new Regex(@"\{64:([^{}]*)\}");
		// the braces of a received text, kept apart from the placeholders' until the answer goes out
		private const char OPEN = '\uE000';
		private const char CLOSE = '\uE001';

		private readonly List<Entry> mEntries = new List<Entry>();
		private readonly Dictionary<string, Entry> mByKey = new Dictionary<string, Entry>();
		private readonly Dictionary<string, string> mValues = new Dictionary<string, string>();
		private int mLastInstanceId = 1000;

		public ServiceAnswers(string path)
		{
			foreach (string[] parts in ReadTable(path))
			{
				if (parts[0] == "=")
				{
					mValues[parts[1]] = parts[2];
					continue;
				}
				Add(parts[0], parts[1], parts[2], false);
			}
		}

		// An answer to the line of the service and key ("+key": a line that adds its answers); a new line that is learned goes
		// first, and a learned line with no answer forgets the line of its key.
		private void Add(string service, string key, string answer, bool learned)
		{
			Entry entry;
			if (learned && answer.Length == 0)
			{
				if (mByKey.Remove(service + "|" + key, out entry))
				{
					mEntries.Remove(entry);
				}
				return;
			}
			if (!mByKey.TryGetValue(service + "|" + key, out entry))
			{
				Match count = Regex.Match(key, @"^(.*)/(\d+)$");
				entry = new Entry();
				entry.Service = service;
				entry.Adds = key.StartsWith("+");
				entry.Tokens = (count.Success ? count.Groups[1].Value : key).TrimStart('+').Split(TOKEN_SEPARATORS, StringSplitOptions.RemoveEmptyEntries);
				entry.Count = count.Success ? int.Parse(count.Groups[2].Value) : -1;
				mByKey[service + "|" + key] = entry;
				mEntries.Insert(learned ? 0 : mEntries.Count, entry);
			}
			entry.Answers.Add(answer);
		}

		/// <summary>The lines of a data file of "a|b|c" lines, each split into its three parts; blank lines and "#"
		/// comments are passed over.</summary>
		internal static IEnumerable<string[]> ReadTable(string path)
		{
			foreach (string raw in File.ReadAllLines(path))
			{
				string line = raw.Trim();
				if (line.Length == 0 || line[0] == '#')
				{
					continue;
				}
				string[] parts = line.Split(new char[] { '|' }, 3);
				if (parts.Length != 3)
				{
					throw new FormatException("Bad line in " + path + ": " + raw);
				}
				yield return parts;
			}
		}

		/// <summary>The answers to a message received by a service, in order.</summary>
		public List<string> Answer(string service, string message, string playerId)
		{
			lock (mEntries)
			{
				return AnswerAndLearn(service, message, playerId);
			}
		}

		private List<string> AnswerAndLearn(string service, string message, string playerId)
		{
			List<string> result = new List<string>();
			string[] tokens = message.Split(TOKEN_SEPARATORS, StringSplitOptions.RemoveEmptyEntries);
			Entry best = null;
			List<string> added = new List<string>();
			foreach (Entry entry in mEntries)
			{
				if (!entry.Matches(service, tokens))
				{
					continue;
				}
				if (entry.Adds)
				{
					added.AddRange(entry.Answers);
				}
				else if (best == null || entry.Tokens.Length > best.Tokens.Length ||
					(entry.Tokens.Length == best.Tokens.Length && best.Count < 0 && entry.Count >= 0))
				{
					best = entry;
				}
			}
			if (best != null)
			{
				added.InsertRange(0, best.Answers);
			}

			string newId = null;
			foreach (string answer in added)
			{
				StringBuilder sb = new StringBuilder(answer);
				sb.Replace("{player}", playerId);
				if (answer.Contains("{new}"))
				{
					newId = newId ?? Interlocked.Increment(ref mLastInstanceId).ToString();
					sb.Replace("{new}", newId);
				}
				for (int i = tokens.Length - 1; i >= 1; i--)
				{
					sb.Replace("{" + i + "}", Guard(tokens[i]));
				}
				// {N-}: the message past its first N tokens and the separators after them; {N-|K}: its field K
				foreach (Match rest in REST.Matches(answer))
				{
					Match head = Regex.Match(message, @"^(?:[ ,]*[^ ,]+){" + rest.Groups[1].Value + @"}[ ,]*");
					string tail = head.Success ? message.Substring(head.Length) : string.Empty;
					if (rest.Groups[2].Success)
					{
						string[] fields = tail.Split(rest.Groups[2].Value[0]);
						int field = int.Parse(rest.Groups[3].Value);
						tail = field < fields.Length ? fields[field] : string.Empty;
					}
					sb.Replace(rest.Value, Guard(tail));
				}
				string text = VALUE.Replace(sb.ToString(), delegate(Match m)
				{
					string value;
					return mValues.TryGetValue(m.Groups[1].Value, out value) ? value : string.Empty;
				});
				text = ALL.Replace(text, delegate(Match m)
				{
					List<string> all = new List<string>();
					foreach (Entry entry in mEntries)
					{
						if (entry.Service == m.Groups[3].Value && (!m.Groups[4].Success ||
							entry.KeyHas(int.Parse(m.Groups[5].Value), m.Groups[6].Value, m.Groups[4].Value == "=")))
						{
							all.AddRange(entry.Answers);
						}
					}
					return m.Groups[1].Value == "#" ? all.Count.ToString() : string.Join(m.Groups[2].Length > 0 ? ":" : ",", all);
				});
				text = TIME.Replace(text, delegate(Match m)
				{
					long seconds = m.Groups[1].Success ? long.Parse(m.Groups[1].Value) : 0;
					return (DateTimeOffset.UtcNow.ToUnixTimeSeconds() + seconds).ToString();
				});
				text = BASE64.Replace(text, delegate(Match m)
				{
					return Convert.ToBase64String(Encoding.UTF8.GetBytes(Unguard(m.Groups[1].Value)));
				});
				if (text.StartsWith("&"))
				{
					string[] line = text.Substring(1).Replace("{&", "{").Split(new char[] { '|' }, 2);
					Match to = Regex.Match(line[0], @"^@(\S+) ");
					Add(to.Success ? to.Groups[1].Value : service, line[0].Substring(to.Length), line[1], true);
				}
				else if (text.StartsWith("="))
				{
					string[] value = text.Substring(1).Split(new char[] { ' ' }, 2);
					mValues[value[0]] = value.Length > 1 ? value[1] : string.Empty;
				}
				else if (text.StartsWith(">"))
				{
					result.AddRange(AnswerAndLearn(service, text.Substring(1), playerId));
				}
				else
				{
					result.Add(Unguard(text));
				}
			}
			return result;
		}

		private static string Guard(string text)
		{
			return text.Replace('{', OPEN).Replace('}', CLOSE);
		}

		private static string Unguard(string text)
		{
			return text.Replace(OPEN, '{').Replace(CLOSE, '}');
		}

		// A line's key: the service, the first tokens ("*" stands for any token) and the number of tokens (-1: any).
		private sealed class Entry
		{
			public string Service;
			public bool Adds;
			public string[] Tokens;
			public int Count;
			public readonly List<string> Answers = new List<string>();

			public bool Matches(string service, string[] tokens)
			{
				if (service != Service || tokens.Length < Tokens.Length || Tokens.Length == 0 || (Count >= 0 && tokens.Length != Count))
				{
					return false;
				}
				for (int i = 0; i < Tokens.Length; i++)
				{
					if (Tokens[i] != "*" && Tokens[i] != tokens[i])
					{
						return false;
					}
				}
				return true;
			}

			// whether field K of the key (split at ':') holds the text (whole: is it), letters in any case and '_' as a space
			public bool KeyHas(int field, string text, bool whole)
			{
				string[] fields = string.Join(" ", Tokens).Split(':');
				if (field >= fields.Length)
				{
					return false;
				}
				string key = Fold(fields[field]);
				return whole ? key == Fold(text) : key.Contains(Fold(text));
			}

			private static string Fold(string text)
			{
				return text.Replace('_', ' ').ToLowerInvariant();
			}
		}
	}
}
