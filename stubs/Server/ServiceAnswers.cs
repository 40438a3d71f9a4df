// Stand-in for the game's servers: the table of plain answers the text services (base, sector, hydra) give.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Stubs.Server
{
	/// <summary>
	/// The answers of the text services, read from a data file. Each line is "service|command|answer":
	/// command is the whole received message, its first token, or "token/N" to match only messages of N tokens;
	/// in the answer, {1}, {2}... are the received message's tokens and {player} is the player id.
	/// A message with no line gets no answer.
	/// </summary>
	public sealed class ServiceAnswers
	{
		private readonly Dictionary<string, List<string>> mAnswers = new Dictionary<string, List<string>>();

		public ServiceAnswers(string path)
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
				string key = parts[0] + "|" + parts[1];
				List<string> list;
				if (!mAnswers.TryGetValue(key, out list))
				{
					list = new List<string>();
					mAnswers[key] = list;
				}
				list.Add(parts[2]);
			}
		}

		/// <summary>The answers to a message received by a service, in order.</summary>
		public List<string> Answer(string service, string message, string playerId)
		{
			List<string> result = new List<string>();
			string[] tokens = message.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (tokens.Length == 0)
			{
				return result;
			}

			List<string> answers;
			if (!mAnswers.TryGetValue(service + "|" + message, out answers) &&
				!mAnswers.TryGetValue(service + "|" + tokens[0] + "/" + tokens.Length, out answers) &&
				!mAnswers.TryGetValue(service + "|" + tokens[0], out answers))
			{
				return result;
			}

			foreach (string answer in answers)
			{
				StringBuilder sb = new StringBuilder(answer);
				sb.Replace("{player}", playerId);
				for (int i = tokens.Length - 1; i >= 1; i--)
				{
					sb.Replace("{" + i + "}", tokens[i]);
				}
				result.Add(sb.ToString());
			}
			return result;
		}

		/// <summary>An answer with each {field} replaced by that field of a request's JSON object data.</summary>
		public static string Fill(string answer, string jsonData)
		{
			if (string.IsNullOrEmpty(jsonData))
			{
				return answer;
			}
			StringBuilder sb = new StringBuilder(answer);
			foreach (KeyValuePair<string, JToken> field in JObject.Parse(jsonData))
			{
				sb.Replace("{" + field.Key + "}", field.Value.ToString());
			}
			return sb.ToString();
		}
	}
}
