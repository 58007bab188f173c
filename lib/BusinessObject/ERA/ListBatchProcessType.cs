using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A kind of batch process; its row names the handler class.</summary>
	[PrimaryKey("BatchProcessTypeUid")]
	public partial class ListBatchProcessType : EntityObject { }

	public class ListBatchProcessTypeFactory : ObjectFactory<ListBatchProcessType> { public ListBatchProcessTypeFactory(ObjectContext context) : base(context) { } }
}
