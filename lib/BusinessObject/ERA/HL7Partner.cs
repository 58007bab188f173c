using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A partner of the interface engine.</summary>
	public partial class HL7Partner : EntityObject { }

	public class HL7PartnerFactory : ObjectFactory<HL7Partner> { public HL7PartnerFactory(ObjectContext context) : base(context) { } }
}
