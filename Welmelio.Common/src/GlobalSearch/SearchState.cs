/*
 * Search phases in order; Buildning and Fetching are aliases of TraversingFolders and
 * GettingFiles.
 */
namespace Welmelio.Common.GlobalSearch {
  public enum SearchState {
    Idle,
    TraversingFolders, Buildning = TraversingFolders,
    GettingFiles, Fetching = GettingFiles,
    Searching
  }
}
