using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A claim entity name (NM1 in loop 2100): patient, insured, provider ...</summary>
	public partial class ERAClaimEntity : EntityObject
	{
		public string IdentifierCode => Get<string>();
		public string TypeQualifier => Get<string>();
		public string IDCodeQualifier => Get<string>();
		public string IDCode => Get<string>();
	}

	public class ERAClaimEntityFactory : ObjectFactory<ERAClaimEntity> { public ERAClaimEntityFactory(ObjectContext context) : base(context) { } }
}
