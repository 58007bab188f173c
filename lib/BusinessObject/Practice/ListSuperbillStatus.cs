/*
 * Maps a read-only superbill status row with its name, AllowPosted and AllowUnposted flags, and an
 * owner value.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A superbill status; UserDefined holds a ListUserDefined value.</summary>
	[PrimaryKey("SuperbillStatusUid")]
	public partial class ListSuperbillStatus : EntityObject
	{
		public Guid SuperbillStatusUid => Get<Guid>();
		public string Name => Get<string>();
		public bool AllowPosted => Get<bool>();
		public bool AllowUnposted => Get<bool>();
		public short UserDefined => Get<short>();
		/// <summary>
		/// True only when UserDefined is 1; any other value, 0 included, counts as not user
		/// defined.
		/// </summary>
		public bool IsUserDefined => UserDefined == (short)ListUserDefined.User;
	}

	public class ListSuperbillStatusFactory : ObjectFactory<ListSuperbillStatus> { public ListSuperbillStatusFactory(ObjectContext context) : base(context) { } }
}
