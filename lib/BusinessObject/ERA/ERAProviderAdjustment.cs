/*
 * Maps a provider-level adjustment row. ERATransactionSetUid ties it to its transaction set and is
 * the only writable column.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A provider-level adjustment (PLB) of a transaction set.</summary>
	public partial class ERAProviderAdjustment : EntityObject
	{
		public Guid ERATransactionSetUid { get => Get<Guid>(); set => Set(value); }
		/// <summary>
		/// Six separate read-only reason code columns with no collection over them, so code that
		/// reads all of them must name each one.
		/// </summary>
		public string ReasonCode1 => Get<string>();
		public string ReasonCode2 => Get<string>();
		public string ReasonCode3 => Get<string>();
		public string ReasonCode4 => Get<string>();
		public string ReasonCode5 => Get<string>();
		public string ReasonCode6 => Get<string>();
	}

	public class ERAProviderAdjustmentFactory : ObjectFactory<ERAProviderAdjustment> { public ERAProviderAdjustmentFactory(ObjectContext context) : base(context) { } }
}
