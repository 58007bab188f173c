using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>The level a rule runs at; BusinessObject1AQN/2AQN hold the level names the jobs pass (system rows).</summary>
	public partial class PrmRuleLevel : EntityObject { }
}
