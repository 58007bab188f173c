using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A superbill as the import looks one up by its external id (a view).</summary>
	[PrimaryKey("SuperbillUid")]
	public partial class ViewSuperbill : EntityObject
	{
		public Guid SuperbillUid => Get<Guid>();
	}

	public class ViewSuperbillFactory : ObjectFactory<ViewSuperbill> { public ViewSuperbillFactory(ObjectContext context) : base(context) { } }
}
