using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A claim reference (REF in loop 2100).</summary>
	public partial class ERAClaimIdentification : EntityObject { }

	public class ERAClaimIdentificationFactory : ObjectFactory<ERAClaimIdentification> { public ERAClaimIdentificationFactory(ObjectContext context) : base(context) { } }
}
