using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A partner of the interface engine.</summary>
	public partial class HL7Partner : EntityObject { }
}
