/*
 * Contract for objects that expose include and exclude pattern lists, plus equality.
 */
using System.Collections.Generic;

namespace AlveRa.Settings
{
	public interface IFilterSettings
	{
		bool Equals(object obj);
		List<string> ExcludeList { get; set; }
		int GetHashCode();
		List<string> IncludeList { get; set; }
	}
}
