/*
 * Button sets for a yes/no question, optionally with answers that apply to all.
 */
namespace AlveRa.Presentation.Dialogs
{
	public enum MemoryBoxButtons
	{
		YesNo,
		YesNoAll
	}
}
