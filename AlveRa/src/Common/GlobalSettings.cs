/*
 * Holds the global include and exclude pattern lists that Filter.FileValid adds after a folder's
 * own lists. Both setters replace null with a new empty list, so the getters never return null.
 */
using System;
using System.Collections.Generic;

using Welmelio.Common;
using Welmelio.Common.Settings;

using AlveRa.Settings;

namespace AlveRa.Common
{
	public class GlobalSettings:IFilterSettings
	{
		List<String> includeList = new List<string>();
		public List<String> IncludeList
		{
			get { return this.includeList; }
			set {
				if(value == null)
					this.includeList = new List<String>();
				else
					this.includeList = value;
			}
		}

		List<String> excludeList = new List<string>();
		public List<String> ExcludeList
		{
			get { return this.excludeList; }
			set {
				if(value == null)
					this.excludeList = new List<String>();
				else
					this.excludeList = value;
			}
		}


		public GlobalSettings()
		{ }

		/// <summary>
		/// Shares the other instance's list objects instead of copying them, so an edit to either
		/// list shows in both instances.
		/// </summary>
		public GlobalSettings(GlobalSettings other)
		{
			this.includeList = other.includeList;
			this.excludeList = other.excludeList;
		}

		/// <summary>
		/// List equality here is reference equality, so this is true only when both instances hold
		/// the same list objects, as they do after the copy constructor.
		/// </summary>
		public bool Equals(GlobalSettings other)
		{
			return includeList.Equals(other.includeList) && excludeList.Equals(other.excludeList);
		}
		
		public override bool Equals(object obj)
		{
			if(obj == null || !(obj is GlobalSettings)) 
				return false;
			return Equals((GlobalSettings)obj);
		}

		public override int GetHashCode()
		{
			return includeList.GetHashCode() + excludeList.GetHashCode();
		}
	}
}
