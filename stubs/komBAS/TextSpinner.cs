// Stand-in for the komBAS text library (komBAS.Common.Text, not served by NuGet here): only the
// members the TextSpinning addon calls. SpinText resolves spin syntax ("{a|b|c}", nested) by
// picking one alternative at random; AutoReplaceText turns every word of at least minWordLength
// letters that has synonyms into spin syntax over its synonym group. The synonym rules are a
// small built-in table. The vendor's licence check is a licence server: this stand-in always
// refuses it, so registration never succeeds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace komBAS.Common.Text
{
	public static class TextSpinner
	{
		private static readonly Random random = new Random();

		private static readonly string[][] synonymGroups =
		{
			new[] { "schnell", "rasch", "zügig" },
			new[] { "groß", "riesig", "umfangreich" },
			new[] { "klein", "kompakt", "handlich" },
			new[] { "schön", "hübsch", "ansprechend" },
			new[] { "gut", "hochwertig", "ausgezeichnet" },
			new[] { "stabil", "robust", "widerstandsfähig" },
			new[] { "leicht", "federleicht" },
			new[] { "modern", "zeitgemäß", "aktuell" },
			new[] { "einfach", "unkompliziert", "mühelos" },
			new[] { "praktisch", "nützlich", "zweckmäßig" },
			new[] { "Produkt", "Artikel", "Erzeugnis" },
			new[] { "ideal", "perfekt", "optimal" },
			new[] { "bietet", "liefert", "ermöglicht" },
			new[] { "verwenden", "nutzen", "einsetzen" },
		};

		/// <summary>
		/// Resolves the innermost {..|..} groups first until none is left.
		/// </summary>
		public static string SpinText(string text)
		{
			if (text == null)
				return null;
			Regex inner = new Regex(@"\{([^{}]*)\}");
			string result = text;
			while (inner.IsMatch(result))
			{
				result = inner.Replace(result, m =>
				{
					string[] options = m.Groups[1].Value.Split('|');
					lock (random)
						return options[random.Next(options.Length)];
				});
			}
			return result;
		}

		/// <summary>
		/// Words inside HTML tags are left alone.
		/// </summary>
		public static string AutoReplaceText(string text, int minWordLength)
		{
			if (text == null)
				return null;
			StringBuilder result = new StringBuilder();
			foreach (string part in Regex.Split(text, "(<[^>]*>)"))
			{
				if (part.StartsWith("<"))
				{
					result.Append(part);
					continue;
				}
				result.Append(Regex.Replace(part, @"\w+", m =>
				{
					string word = m.Value;
					if (word.Length < minWordLength)
						return word;
					string[] group = synonymGroups.FirstOrDefault(g => g.Any(s => s.Equals(word, StringComparison.OrdinalIgnoreCase)));
					if (group == null)
						return word;
					IEnumerable<string> others = group.Where(s => !s.Equals(word, StringComparison.OrdinalIgnoreCase))
						.Select(s => char.IsUpper(word[0]) ? char.ToUpper(s[0]) + s.Substring(1) : s);
					return "{" + string.Join("|", new[] { word }.Concat(others)) + "}";
				}));
			}
			return result.ToString();
		}

		/// <summary>
		/// 0: already registered; 1: registration requested, the licence file comes by mail;
		/// -1: owner, company, mail or serial missing; -2: serial malformed.
		/// </summary>
		public static int RegisterSoftware(string owner, string company, string email, string serial)
		{
			if (string.IsNullOrWhiteSpace(owner) || string.IsNullOrWhiteSpace(company) ||
			    string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(serial))
				return -1;
			if (!Regex.IsMatch(serial.Trim(), @"^[0-9A-Za-z]{4}-[0-9A-Za-z]{4}(-[0-9A-Za-z]{8}){4}$"))
				return -2;
			return CheckRegisteredLicense() ? 0 : 1;
		}

		/// <summary>
		/// The vendor's licence check: the stand-in always refuses.
		/// </summary>
		public static bool CheckRegisteredLicense()
		{
			return false;
		}
	}
}
