using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>An action of a rule: the action class's type name and its parameter XML.</summary>
	public partial class ListPrmAction : EntityObject
	{
		public Guid ListPrmRuleUid => Get<Guid>();
		public string Name => Get<string>();
		public string TypeName => Get<string>();
		public string XmlParameters => Get<string>();
	}

	public class ListPrmActionFactory : ObjectFactory<ListPrmAction> { public ListPrmActionFactory(ObjectContext context) : base(context) { } }
}
