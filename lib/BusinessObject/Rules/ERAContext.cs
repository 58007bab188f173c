using System.Collections;
using Neo.Core;

namespace cyviRix.Framework.Context
{
	public interface IERAContext
	{
		Hashtable flag { get; }
	}

	/// <summary>The state of one rules run: the flags rules set and read, and the context error rows are written in.</summary>
	public class ERAContext : IERAContext
	{
		public ERAContext(ObjectContext errorContext) { ERAErrorContext = errorContext; }

		public ObjectContext ERAErrorContext { get; }
		public Hashtable flag { get; } = new Hashtable();
	}
}
