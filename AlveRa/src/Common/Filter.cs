/*
 * Decides whether a file path passes a folder's filters and the global filters. Every entry in
 * both lists is a regular expression, matched case-insensitively anywhere in the path. The public
 * overload puts the folder lists ahead of the global ones and hands them to the private check,
 * which applies the includes first and the excludes second.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Welmelio.Common;

using AlveRa.Settings;

namespace AlveRa.Common
{
	public class Filter
	{
		public static bool FileValid(string fullName, FolderSettings folderSettings, GlobalSettings globalSettings)
		{
			List<string> includeList = new List<string>();
			List<string> excludeList = new List<string>();

			includeList.AddRange(folderSettings.IncludeList);
			includeList.AddRange(globalSettings.IncludeList);

			excludeList.AddRange(folderSettings.ExcludeList);
			excludeList.AddRange(globalSettings.ExcludeList);

			return FileValid(fullName, includeList, excludeList);
		}

		/// <summary>
		/// Example: with includes [\.txt$] and excludes [temp], the path C:\Temp\a.txt matches the
		/// include, then the exclude matches Temp ignoring case, so the result is false.
		/// </summary>
		private static bool FileValid(string fullName, List<string> includeList, List<string> excludeList)
		{
			bool result = true;

			// Om det finns rader i inkluderande "listan" så kör kontroll med den först.
			if (includeList != null && includeList.Count > 0)
			{
				result = false;
				foreach (string include in includeList)
				{
					Match m = Regex.Match(fullName, include, RegexOptions.IgnoreCase);
					if (m.Success)
					{
						result = true;
						break;
					}
				}
			}

			// Innan inkluderande lista är matchad så behöver vi inte testa exkluderande...
			if (result == true && excludeList != null)
			{
				foreach (string exclude in excludeList)
				{
					Match m = Regex.Match(fullName, exclude, RegexOptions.IgnoreCase);
					if (m.Success)
					{
						result = false;
						break;
					}
				}
			}

			return result;
		}
	}
}
