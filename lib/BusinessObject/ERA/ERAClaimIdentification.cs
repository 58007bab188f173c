using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A claim reference (REF in loop 2100).</summary>
	public partial class ERAClaimIdentification : EntityObject { }
}
