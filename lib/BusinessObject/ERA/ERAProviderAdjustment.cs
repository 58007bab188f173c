using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A provider-level adjustment (PLB) of a transaction set.</summary>
	public partial class ERAProviderAdjustment : EntityObject
	{
		public Guid ERATransactionSetUid { get => Get<Guid>(); set => Set(value); }
		public string ReasonCode1 { get => Get<string>(); set => Set(value); }
		public string ReasonCode2 { get => Get<string>(); set => Set(value); }
		public string ReasonCode3 { get => Get<string>(); set => Set(value); }
		public string ReasonCode4 { get => Get<string>(); set => Set(value); }
		public string ReasonCode5 { get => Get<string>(); set => Set(value); }
		public string ReasonCode6 { get => Get<string>(); set => Set(value); }
	}

	public class ERAProviderAdjustmentFactory : ObjectFactory<ERAProviderAdjustment> { public ERAProviderAdjustmentFactory(ObjectContext context) : base(context) { } }
}
