using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A postal address; its columns are set by name from the ERA mapping.</summary>
	public partial class Address : EntityObject { }

	public class AddressFactory : ObjectFactory<Address> { public AddressFactory(ObjectContext context) : base(context) { } }
}
