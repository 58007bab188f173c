using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
	/// <summary>A patient as the import looks one up (view over Person).</summary>
	[PrimaryKey("PersonUid")]
	public partial class ViewPatient : EntityObject
	{
		public Guid PersonUid => Get<Guid>();
	}

	public class ViewPatientFactory : ObjectFactory<ViewPatient> { public ViewPatientFactory(ObjectContext context) : base(context) { } }
}
