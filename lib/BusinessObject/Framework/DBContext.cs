/*
 * Wraps a connection string and parses it once into a builder, so Server and Database can be read
 * from its Host and Database keys.
 */
using System.Data.Common;
using cyviRix.Framework.Interfaces;
using Neo.Core;

namespace cyviRix.Framework.Context
{
	/// <summary>A database given by its connection string; every object context it gives is independent.</summary>
	public class DBContext : IDBContext, IContext
	{
		readonly DbConnectionStringBuilder builder;

		public DBContext(string connectString)
		{
			ConnectString = connectString;
			builder = new DbConnectionStringBuilder { ConnectionString = connectString };
		}

		public string ConnectString { get; }
		public string Server => Part("Host");
		public string Database => Part("Database");

		/// <summary>
		/// Ignores both arguments: each call returns a new ObjectContext on the same connection
		/// string.
		/// </summary>
		public ObjectContext GetObjectContext(string name, bool newContext) => new ObjectContext(ConnectString);

		/// <summary>
		/// Null when the key is absent. For example, Server is null for a string that uses Server=
		/// instead of Host=.
		/// </summary>
		string Part(string key) => builder.TryGetValue(key, out object value) ? (string)value : null;
	}
}
