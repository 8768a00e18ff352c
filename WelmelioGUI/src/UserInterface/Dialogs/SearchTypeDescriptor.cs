/*
 * Pairs a search type with the display text its combo box entry shows through ToString.
 */
using Welmelio.Common.GlobalSearch;

namespace Welmelio.UserInterface.Dialogs
{
	public class SearchTypeDescriptor
	{
		public string Name;
		public SearchType SearchT;

		public SearchTypeDescriptor(string op_Name, SearchType op_searchType)
		{
			Name = op_Name;
			SearchT = op_searchType;
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
