namespace AlveRa.Settings
{
    using System;
    using System.Collections.Generic;
    using AlveRa.Common;

    /// <summary>
    /// Settings for one backup folder. Both pattern lists are never null, because the setters swap
    /// null for a new empty list.
    /// </summary>
    public class FolderSettings : IEquatable<FolderSettings>, IFilterSettings
    {
        public FolderSettings() { }

        /// <summary>
        /// Copies the scalar fields but shares the include and exclude list instances with the
        /// source, so editing one copy's list changes the other.
        /// </summary>
        public FolderSettings(FolderSettings other)
        {
            FolderName = other.FolderName;
            UserName = other.UserName;
            Password = other.Password;
            Options = other.Options;

            includeList = other.includeList;
            excludeList = other.excludeList;
        }

        public string FolderName = string.Empty;
        public string UserName = string.Empty;
        public string Password = string.Empty;
        public FolderOptions Options;

        public List<string> IncludeList
        {
            get { return this.includeList; }
            set { if (value == null) this.includeList = new List<string>(); else this.includeList = value; }
        }
        public List<string> ExcludeList
        {
            get { return this.excludeList; }
            set { if (value == null) this.excludeList = new List<string>(); else this.excludeList = value; }
        }

        private List<string> includeList = new List<string>();
        private List<string> excludeList = new List<string>();

        /// <summary>
        /// Jämför objektet med ett tidigare
        /// </summary>
        /// <param name="other">Jämförelseobjekt att jämföra med</param>
        /// <returns>true för likhet och false för ej likhet</returns>
        public bool Equals(FolderSettings other)
        {
            return this.FolderName   == other.FolderName && 
                   this.UserName     == other.UserName &&
                   this.Password     == other.Password && 
                   this.Options      == other.Options &&
                   this.includeList.Equals(other.includeList) &&
                   this.excludeList.Equals(other.excludeList);
        }

        /// <summary>
        /// Jämför objekt mot ett tidigare
        /// </summary>
        /// <param name="obj">Jämförelseobjekt att jämföra med</param>
        /// <returns>true för likhet och false för ej likhet</returns>
        public override bool Equals(object obj)
        {
            return obj != null && obj is FolderSettings && this.Equals((FolderSettings)obj);
        }

        /// <summary>
        /// Hämtar hashkoden för objektet
        /// </summary>
        /// <returns>En hashkod som motsvarar hela objektet</returns>
        public override int GetHashCode()
        {
            // Overflow wraps, since C# is unchecked by default. The list hashes are
            // reference-based, matching how Equals compares them.
            return this.FolderName.GetHashCode() + 
                   this.UserName.GetHashCode() + 
                   this.Password.GetHashCode() + 
                   this.Options.GetHashCode() +
                   this.includeList.GetHashCode() +
                   this.excludeList.GetHashCode();
        }
    }
}
