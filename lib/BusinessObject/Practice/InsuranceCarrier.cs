using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>An insurance carrier; its key is its corporation uid, which ERA payer rows and insurance plans hold.</summary>
	[PrimaryKey("CorporationUid")]
	public partial class InsuranceCarrier : EntityObject
	{
		public Guid CorporationUid => Get<Guid>();
		public Guid PrmRuleGroupUid => Get<Guid>();
		/// <summary>The payer names (separated by ";") an ERA may give for this carrier.</summary>
		public string ERAPayerID => Get<string>();
	}

	public class InsuranceCarrierFactory : ObjectFactory<InsuranceCarrier> { public InsuranceCarrierFactory(ObjectContext context) : base(context) { } }
}
