using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>An insurance of a superbill (a view), primary first; CorporationUid is the carrier.</summary>
	[PrimaryKey("AccountInsuranceUid")]
	public partial class ViewSuperbillInsurance : EntityObject
	{
		public Guid AccountInsuranceUid => Get<Guid>();
		public int DisplayOrder => Get<int>();
		public Guid CorporationUid => Get<Guid>();
	}

	public class ViewSuperbillInsuranceFactory : ObjectFactory<ViewSuperbillInsurance> { public ViewSuperbillInsuranceFactory(ObjectContext context) : base(context) { } }
}
