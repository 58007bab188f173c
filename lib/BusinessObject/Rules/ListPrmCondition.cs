using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A condition of a rule: the condition class's type name and its parameter XML.</summary>
	public partial class ListPrmCondition : EntityObject
	{
		public Guid ListPrmRuleUid => Get<Guid>();
		public string Name => Get<string>();
		public string TypeName => Get<string>();
		public string XmlParameters => Get<string>();
	}

	public class ListPrmConditionFactory : ObjectFactory<ListPrmCondition> { public ListPrmConditionFactory(ObjectContext context) : base(context) { } }
}
