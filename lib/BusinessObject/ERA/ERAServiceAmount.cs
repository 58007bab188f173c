using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A service-line amount (AMT in loop 2110).</summary>
	public partial class ERAServiceAmount : EntityObject
	{
		public Guid ERAServiceAmountUid { get => Get<Guid>(); set => Set(value); }
		public Guid ERAServicePaymentInfoUid { get => Get<Guid>(); set => Set(value); }
		public ERAServicePaymentInfo ERAServicePaymentInfo => GetRelated<ERAServicePaymentInfo>("ERAServicePaymentInfoUid");
		public string QualifierCode { get => Get<string>(); set => Set(value); }
		public Guid QualiferCodeERACodeUid { get => Get<Guid>(); set => Set(value); }
		public ListERACode QualiferCodeERACode => GetRelated<ListERACode>("QualiferCodeERACodeUid");
		public decimal Amount { get => Get<decimal>(); set => Set(value); }
	}

	public class ERAServiceAmountFactory : ObjectFactory<ERAServiceAmount> { public ERAServiceAmountFactory(ObjectContext context) : base(context) { } }
}
