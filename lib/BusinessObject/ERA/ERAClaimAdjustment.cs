using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A claim adjustment (CAS in loop 2100), one per group/reason triplet.</summary>
	public partial class ERAClaimAdjustment : EntityObject
	{
		public Guid GroupCodeERACodeUid => Get<Guid>();
		public Guid ReasonCodeERACodeUid => Get<Guid>();
		public decimal Amount => Get<decimal>();
		public decimal Quantity => Get<decimal>();
	}
}
