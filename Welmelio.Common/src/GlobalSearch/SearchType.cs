/*
 * The two kinds of item a search can target: files or directories.
 */
namespace Welmelio.Common.GlobalSearch {
  public enum SearchType {
    File,
    Directory
  }
}
