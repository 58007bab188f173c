using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A named setting of a list type (e.g. ERAOptions/OOMRetryCount).</summary>
	public partial class ListMisc : EntityObject
	{
		public string Val { get => Get<string>(); set => Set(value); }
	}

	public class ListMiscFactory : ObjectFactory<ListMisc> { public ListMiscFactory(ObjectContext context) : base(context) { } }
}
