/*
 * Replaces each ? outside single-quoted text with the string the callback returns for its
 * zero-based position, and copies all other characters.
 */
using System.Text;

namespace ODX.Core
{
	internal static class FilterParser
	{
		internal delegate string Parameter(int n);

		internal static string Parse(string source, Parameter prm)
		{
			bool quoted = false;
			char quote = '\'';

			int pos = 0;
			StringBuilder result = new StringBuilder();
			foreach (char c in source)
			{
				// For example, "A=? AND B='?'" calls prm(0) once and keeps the quoted ?.
				if (c == quote) { quoted = !quoted; }

				if (!quoted && c == '?')
				{
					result.Append(prm(pos++));
				}
				else
				{
					result.Append(c);
				}
			}

			return result.ToString();
		}
	}
}
