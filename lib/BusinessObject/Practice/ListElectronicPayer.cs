using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>An electronic payer id (PayerOrgID) that insurance carriers point at.</summary>
	[PrimaryKey("ElectronicPayerUid")]
	public partial class ListElectronicPayer : EntityObject
	{
		public Guid ElectronicPayerUid => Get<Guid>();
	}

	public class ListElectronicPayerFactory : ObjectFactory<ListElectronicPayer> { public ListElectronicPayerFactory(ObjectContext context) : base(context) { } }
}
