using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>An action of a rule: the action class's type name and its parameter XML.</summary>
	public partial class ListPrmAction : EntityObject
	{
		public Guid ListPrmRuleUid { get => Get<Guid>(); set => Set(value); }
		public string Name { get => Get<string>(); set => Set(value); }
		public string TypeName { get => Get<string>(); set => Set(value); }
		public string XmlParameters { get => Get<string>(); set => Set(value); }
	}

	public class ListPrmActionFactory : ObjectFactory<ListPrmAction> { public ListPrmActionFactory(ObjectContext context) : base(context) { } }
}
