/*
 * Maps a procedure modifier row keyed by ProcedureModifierUid and exposes its ANSI code.
 */
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A procedure modifier code.</summary>
	[PrimaryKey("ProcedureModifierUid")]
	public partial class ListProcedureModifier : EntityObject
	{
		public string ANSICode => Get<string>();
	}
}
