/*
 * Pairs a folder's settings with a full name in a small value-like container whose equality and
 * hash code depend on both parts. It also defines the base for handlers that supply list-view
 * items for a tree node. A handler gets its MenuHandler at construction and its main UI later
 * through MainUI. Both GetFiles overloads return null unless a subclass overrides them.
 */
namespace AlveRa.Presentation
{
    using System;
    using System.Collections.Generic;
    using Welmelio.Native.Security;
    using AlveRa.Common;
    using AlveRa.Settings;
    using Welmelio.Common.Presentation;
    using Welmelio.Common.LogSystem;
    using Welmelio.Common.IO;

    public class CustomDataContainer : IEquatable<CustomDataContainer>
    {
        public FolderSettings FolderSettings = null;
        public string FullName = string.Empty;

        public CustomDataContainer() { }

        public bool Equals(CustomDataContainer other)
        {
            // The name is compared with string equality and the settings through
            // FolderSettings.Equals, and both must match. Two nulls count as equal. This overload
            // reads other's fields directly, so callers must pass a non-null instance; the object
            // overload below checks for null first.
            return ((this.FullName != null ? this.FullName.Equals(other.FullName) : other.FullName == null) && (this.FolderSettings == null ? other.FolderSettings == null : this.FolderSettings.Equals(other.FolderSettings)));
        }

        public override bool Equals(object obj)
        {
            return obj != null && obj is CustomDataContainer && this.Equals((CustomDataContainer)obj);
        }

        public override int GetHashCode()
        {
            // Sums the two hash codes, and a null part adds 0, so containers that are equal under
            // Equals give the same code.
            return (this.FullName == null ? 0 : this.FullName.GetHashCode()) + (this.FolderSettings == null ? 0 : this.FolderSettings.GetHashCode());
        }
    }

    public abstract class FileHandler
    {
        protected IMainUI mainUI = null;
        protected MenuHandler menuHandler = null;

        public FileHandler(MenuHandler menuHandler)
        {
            this.menuHandler = menuHandler;
        }

        public IMainUI MainUI
        {
            get
            {
                return this.mainUI;
            }
            set
            {
                this.mainUI = value;
            }
        }

        /// <summary>
        /// The base versions return null rather than an empty list, so callers must handle null
        /// when a handler does not override them.
        /// </summary>
        public virtual List<ListViewItemDescriptor> GetFiles(TreeNodeDescriptor parent)
        {
            return null;
        }

        public virtual List<ListViewItemDescriptor> GetFiles(DateTime time, TreeNodeDescriptor parent)
        {
            return null;
        }
    }
}
