using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>An ERA code (group, reason, remark, amount qualifier, claim status ...).</summary>
	[PrimaryKey("ERACodeUid")]
	public partial class ListERACode : EntityObject
	{
		public Guid ERACodeUid { get => Get<Guid>(); set => Set(value); }
		public string Code { get => Get<string>(); set => Set(value); }
		public string Type { get => Get<string>(); set => Set(value); }
		public string Description { get => Get<string>(); set => Set(value); }
		public string Notes { get => Get<string>(); set => Set(value); }
		public string InternalNote { get => Get<string>(); set => Set(value); }
		public string StatementNote { get => Get<string>(); set => Set(value); }
		public bool Inactive { get => Get<bool>(); set => Set(value); }
		public short UserDefined { get => Get<short>(); set => Set(value); }
	}

	public class ListERACodeFactory : ObjectFactory<ListERACode> { public ListERACodeFactory(ObjectContext context) : base(context) { } }
}
