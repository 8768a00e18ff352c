/*
 * Answers from a memory box; AllNo and AllYes also cover later questions.
 */
namespace AlveRa.Presentation.Dialogs
{
	public enum MemoryBoxResult
	{
		No,
		Yes,
		AllNo,
		AllYes
	}

}
