using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A modifier of a superbill procedure.</summary>
	public partial class SuperbillProcedureModifier : EntityObject
	{
		public ListProcedureModifier ProcedureModifier => GetRelated<ListProcedureModifier>("ProcedureModifierUid");
	}

	public class SuperbillProcedureModifierFactory : ObjectFactory<SuperbillProcedureModifier> { public SuperbillProcedureModifierFactory(ObjectContext context) : base(context) { } }
}
