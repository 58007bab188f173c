using Neo.Core;

namespace cyviRix.Framework.Interfaces
{
	/// <summary>A context handed to plug-ins by their host.</summary>
	public interface IContext { }

	/// <summary>The database a job or task runs against.</summary>
	public interface IDBContext
	{
		ObjectContext GetObjectContext(string name, bool newContext);
		string ConnectString { get; }
		string Server { get; }
		string Database { get; }
	}
}
