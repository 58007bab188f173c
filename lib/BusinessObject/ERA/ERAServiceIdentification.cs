using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A service-line reference (REF in loop 2110), e.g. the 6R line control number.</summary>
	public partial class ERAServiceIdentification : EntityObject
	{
		public string ReferenceID => Get<string>();
	}

	public class ERAServiceIdentificationFactory : ObjectFactory<ERAServiceIdentification> { public ERAServiceIdentificationFactory(ObjectContext context) : base(context) { } }
}
