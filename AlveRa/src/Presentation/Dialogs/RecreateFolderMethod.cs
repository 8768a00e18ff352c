/*
 * Enumerates two ways of recreating folders: ChooseFolder and RecreateBackupFolder.
 */
namespace AlveRa.Presentation.Dialogs
{
	public enum RecreateFolderMethod
	{
		ChooseFolder,
		RecreateBackupFolder
	}

}
