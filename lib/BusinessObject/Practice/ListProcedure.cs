/*
 * Maps a procedure list row keyed by ProcedureUid and exposes only its code, read-only, with a
 * factory for lookups.
 */
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A procedure code.</summary>
	[PrimaryKey("ProcedureUid")]
	public partial class ListProcedure : EntityObject
	{
		public string Code => Get<string>();
	}

	public class ListProcedureFactory : ObjectFactory<ListProcedure> { public ListProcedureFactory(ObjectContext context) : base(context) { } }
}
