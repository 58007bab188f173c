/*
 * Maps a service-line amount: a qualifier code, the uid and ListERACode row it points at, and the
 * amount. All of it is read-only.
 */
using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A service-line amount (AMT in loop 2110).</summary>
	public partial class ERAServiceAmount : EntityObject
	{
		public Guid ERAServiceAmountUid => Get<Guid>();
		public ERAServicePaymentInfo ERAServicePaymentInfo => GetRelated<ERAServicePaymentInfo>("ERAServicePaymentInfoUid");
		public string QualifierCode => Get<string>();
		/// <summary>
		/// The relation on the next line looks up its row by this exact key name, so renaming one
		/// means renaming both.
		/// </summary>
		public Guid QualiferCodeERACodeUid => Get<Guid>();
		public ListERACode QualiferCodeERACode => GetRelated<ListERACode>("QualiferCodeERACodeUid");
		public decimal Amount => Get<decimal>();
	}
}
