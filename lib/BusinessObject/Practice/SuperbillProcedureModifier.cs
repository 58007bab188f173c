using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A modifier of a superbill procedure.</summary>
	public partial class SuperbillProcedureModifier : EntityObject
	{
		public ListProcedureModifier ProcedureModifier => GetRelated<ListProcedureModifier>("ProcedureModifierUid");
	}
}
