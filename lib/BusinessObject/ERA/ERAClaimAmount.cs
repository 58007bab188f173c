using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A claim amount (AMT in loop 2100).</summary>
	public partial class ERAClaimAmount : EntityObject
	{
		public decimal Amount => Get<decimal>();
	}

	public class ERAClaimAmountFactory : ObjectFactory<ERAClaimAmount> { public ERAClaimAmountFactory(ObjectContext context) : base(context) { } }
}
