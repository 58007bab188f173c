using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A condition of a rule: the condition class's type name and its parameter XML.</summary>
	public partial class ListPrmCondition : EntityObject
	{
		public Guid ListPrmRuleUid { get => Get<Guid>(); set => Set(value); }
		public string Name { get => Get<string>(); set => Set(value); }
		public string TypeName { get => Get<string>(); set => Set(value); }
		public string XmlParameters { get => Get<string>(); set => Set(value); }
	}

	public class ListPrmConditionFactory : ObjectFactory<ListPrmCondition> { public ListPrmConditionFactory(ObjectContext context) : base(context) { } }
}
