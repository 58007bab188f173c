using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A procedure modifier code.</summary>
	[PrimaryKey("ProcedureModifierUid")]
	public partial class ListProcedureModifier : EntityObject
	{
		public string ANSICode => Get<string>();
	}

	public class ListProcedureModifierFactory : ObjectFactory<ListProcedureModifier> { public ListProcedureModifierFactory(ObjectContext context) : base(context) { } }
}
