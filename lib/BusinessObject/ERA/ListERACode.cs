/*
 * Maps a row of the ERA code list, keyed by ERACodeUid as the PrimaryKey attribute sets. Each row
 * has a code, a type, a description, notes and an inactive flag.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>An ERA code (group, reason, remark, amount qualifier, claim status ...).</summary>
	[PrimaryKey("ERACodeUid")]
	public partial class ListERACode : EntityObject
	{
		public Guid ERACodeUid => Get<Guid>();
		public string Code { get => Get<string>(); set => Set(value); }
		/// <summary>
		/// One list holds several kinds of code, so a Code value is only meaningful together with
		/// its Type.
		/// </summary>
		public string Type { get => Get<string>(); set => Set(value); }
		public string Description { get => Get<string>(); set => Set(value); }
		public string Notes { get => Get<string>(); set => Set(value); }
		public string InternalNote => Get<string>();
		public string StatementNote => Get<string>();
		public bool Inactive { get => Get<bool>(); set => Set(value); }
		/// <summary>
		/// Stored as short. Compare it with the ListUserDefined values, where 1 means the user.
		/// </summary>
		public short UserDefined { get => Get<short>(); set => Set(value); }
	}

	public class ListERACodeFactory : ObjectFactory<ListERACode> { public ListERACodeFactory(ObjectContext context) : base(context) { } }
}
