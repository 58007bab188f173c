// Stand-in for the Neo ORM: the unit of work over PostgreSQL (through Npgsql). It keeps an identity map of the
// rows it has read or created, tracks their changes, and writes them in one transaction on SaveChanges.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Npgsql;
using NpgsqlTypes;

namespace Neo.Core
{
	/// <summary>What the ORM knows of a table or view: its columns, their types and its key.</summary>
	class TableInfo
	{
		public string Name, PrimaryKey;
		public bool IsView;
		public Dictionary<string, Type> Columns = new Dictionary<string, Type>();
		public List<string> Required = new List<string>();
		public Type Root;
	}

	public class EntityListFactory
	{
		public IEntityObjectList<T> CreateEntityList<T>() where T : class => new EntityObjectList<T>();
		public IEntityObjectList<T> CreateEntityList<T>(IEntityObjectList<T> source) where T : class => new EntityObjectList<T>(source);
	}

	public class ObjectContext : IDisposable
	{
		static readonly ConcurrentDictionary<string, TableInfo> tables = new ConcurrentDictionary<string, TableInfo>();
		readonly Dictionary<(Type, Guid), EntityObject> map = new Dictionary<(Type, Guid), EntityObject>();
		readonly List<EntityObject> objects = new List<EntityObject>();

		static ObjectContext()
		{
			AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
		}

		public ObjectContext(string connectionString)
		{
			ConnectionString = connectionString;
		}

		public string ConnectionString { get; }
		public static EntityListFactory EntityMapFactory { get; } = new EntityListFactory();

		public ObjectContext CreateSiblingContext() => new ObjectContext(ConnectionString);

		static Type RootType(Type type)
		{
			while (type.BaseType != typeof(EntityObject)) type = type.BaseType;
			return type;
		}

		internal TableInfo Table(Type type)
		{
			Type root = RootType(type);
			return tables.GetOrAdd(ConnectionString + "|" + root.FullName, _ =>
			{
				var info = new TableInfo { Name = root.Name, Root = root, PrimaryKey = root.Name + "Uid" };
				foreach (PrimaryKeyAttribute key in root.GetCustomAttributes(typeof(PrimaryKeyAttribute), false)) info.PrimaryKey = key.Column;
				var rows = Read("SELECT c.column_name, c.data_type, c.is_nullable, t.table_type FROM information_schema.columns c " +
					"JOIN information_schema.tables t ON t.table_schema = c.table_schema AND t.table_name = c.table_name " +
					"WHERE c.table_schema = current_schema() AND c.table_name = @p0 ORDER BY c.ordinal_position", new object[] { info.Name });
				if (rows.Count == 0) throw new NeoException("No table or view " + info.Name + " in the database");
				foreach (var row in rows)
				{
					string column = (string)row["column_name"];
					info.Columns[column] = ClrType((string)row["data_type"]);
					info.IsView = (string)row["table_type"] == "VIEW";
					if ((string)row["is_nullable"] == "NO") info.Required.Add(column);
				}
				return info;
			});
		}

		static Type ClrType(string dataType)
		{
			switch (dataType)
			{
				case "uuid": return typeof(Guid);
				case "integer": return typeof(int);
				case "smallint": return typeof(short);
				case "bigint": return typeof(long);
				case "numeric": return typeof(decimal);
				case "boolean": return typeof(bool);
				case "double precision": return typeof(double);
				case "real": return typeof(float);
				case "bytea": return typeof(byte[]);
				case "date": case "timestamp without time zone": case "timestamp with time zone": return typeof(DateTime);
				default: return typeof(string);
			}
		}

		NpgsqlCommand Command(NpgsqlConnection connection, string sql, IList<object> parameters, int timeout = 30)
		{
			var command = new NpgsqlCommand(sql, connection) { CommandTimeout = timeout };
			for (int i = 0; i < parameters.Count; i++)
			{
				object value = parameters[i];
				var parameter = new NpgsqlParameter("p" + i, value ?? DBNull.Value);
				if (value == null || value is string) parameter.NpgsqlDbType = NpgsqlDbType.Unknown;
				command.Parameters.Add(parameter);
			}
			return command;
		}

		List<Dictionary<string, object>> Read(string sql, IList<object> parameters, int timeout = 30)
		{
			var rows = new List<Dictionary<string, object>>();
			using (var connection = new NpgsqlConnection(ConnectionString))
			{
				connection.Open();
				using (var reader = Command(connection, sql, parameters, timeout).ExecuteReader())
					while (reader.Read())
					{
						var row = new Dictionary<string, object>();
						for (int i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
						rows.Add(row);
					}
			}
			return rows;
		}

		T Materialize<T>(TableInfo info, Dictionary<string, object> row) where T : EntityObject
		{
			if (!info.IsView && map.TryGetValue((info.Root, (Guid)row[info.PrimaryKey]), out EntityObject known))
				return known.IsDeleted ? null : known as T;
			T entity = (T)Activator.CreateInstance(typeof(T), true);
			entity.Attach(this, info, row, DataRowState.Unchanged);
			if (!info.IsView) Track(entity);
			return entity;
		}

		void Track(EntityObject entity)
		{
			map[(entity.table.Root, entity.PrimaryKeyValue)] = entity;
			objects.Add(entity);
		}

		internal void Forget(EntityObject entity)
		{
			map.Remove((entity.table.Root, entity.PrimaryKeyValue));
			objects.Remove(entity);
			entity.Detach();
		}

		/// <summary>Creates a new entity of the type, registered for insert; a null key gets a new Guid.</summary>
		public IEntityObject CreateObject(Type type, object primaryKey)
		{
			TableInfo info = Table(type);
			var row = info.Columns.Keys.ToDictionary(c => c, c => (object)null);
			row[info.PrimaryKey] = primaryKey == null ? Guid.NewGuid() : TypeConvert.To(primaryKey, typeof(Guid));
			if (row.ContainsKey("LastModifiedDate")) row["LastModifiedDate"] = DateTime.Now;
			var entity = (EntityObject)Activator.CreateInstance(type, true);
			entity.Attach(this, info, row, DataRowState.Added);
			Track(entity);
			return entity;
		}

		internal T GetObject<T>(Guid key) where T : EntityObject
		{
			TableInfo info = Table(typeof(T));
			if (map.TryGetValue((info.Root, key), out EntityObject known)) return known.IsDeleted ? null : known as T;
			return Query<T>(new Comparison(info.PrimaryKey, "=", key)).FirstOrDefault();
		}

		/// <summary>The rows of the database that match, as this context sees them, plus its matching new and changed objects.</summary>
		internal IEntityObjectList<T> Query<T>(Qualifier qualifier) where T : EntityObject
		{
			TableInfo info = Table(typeof(T));
			var parameters = new List<object>();
			string where = qualifier == null ? "TRUE" : qualifier.ToSql(info, parameters);
			var result = new EntityObjectList<T>();
			foreach (var row in Read("SELECT * FROM \"" + info.Name + "\" WHERE " + where, parameters))
			{
				T entity = Materialize<T>(info, row);
				if (entity != null && (qualifier == null || qualifier.Evaluate(entity))) result.Add(entity);
			}
			foreach (T entity in objects.OfType<T>().ToList())
				if ((entity.RowState == DataRowState.Added || entity.RowState == DataRowState.Modified)
					&& !result.Contains(entity) && (qualifier == null || qualifier.Evaluate(entity)))
					result.Add(entity);
			return result;
		}

		public void SaveChanges() => SaveChanges(false, 30);

		/// <summary>Writes this context's inserts, updates and deletes in one transaction.</summary>
		public void SaveChanges(bool ignored, int timeoutSeconds)
		{
			var pending = objects.Where(o => o.RowState != DataRowState.Unchanged).ToList();
			if (pending.Count == 0) return;
			using (var connection = new NpgsqlConnection(ConnectionString))
			{
				connection.Open();
				using (var transaction = connection.BeginTransaction())
				{
					foreach (EntityObject entity in pending)
					{
						TableInfo info = entity.table;
						if (entity.RowState != DataRowState.Deleted && info.Columns.ContainsKey("LastModifiedDate"))
							entity.values["LastModifiedDate"] = DateTime.Now;
						var parameters = new List<object>();
						string sql;
						if (entity.RowState == DataRowState.Added)
						{
							parameters.AddRange(entity.values.Values);
							sql = "INSERT INTO \"" + info.Name + "\" (" + string.Join(", ", entity.values.Keys.Select(k => "\"" + k + "\"")) +
								") VALUES (" + string.Join(", ", parameters.Select((_, i) => "@p" + i)) + ")";
						}
						else if (entity.RowState == DataRowState.Deleted)
						{
							parameters.Add(entity.original[info.PrimaryKey]);
							sql = "DELETE FROM \"" + info.Name + "\" WHERE \"" + info.PrimaryKey + "\" = @p0";
						}
						else
						{
							var changed = entity.values.Keys.Where(k => !Equals(entity.values[k], entity.original[k])).ToList();
							if (changed.Count == 0) continue;
							parameters.AddRange(changed.Select(k => entity.values[k]));
							parameters.Add(entity.original[info.PrimaryKey]);
							sql = "UPDATE \"" + info.Name + "\" SET " + string.Join(", ", changed.Select((k, i) => "\"" + k + "\" = @p" + i)) +
								" WHERE \"" + info.PrimaryKey + "\" = @p" + changed.Count;
						}
						var command = Command(connection, sql, parameters, timeoutSeconds);
						command.Transaction = transaction;
						command.ExecuteNonQuery();
					}
					transaction.Commit();
				}
			}
			foreach (EntityObject entity in pending)
				if (entity.RowState == DataRowState.Deleted) Forget(entity);
				else entity.AcceptChanges();
		}

		/// <summary>Drops new objects and gives changed and deleted ones their original values back.</summary>
		public void RejectChanges()
		{
			foreach (EntityObject entity in objects.ToList()) entity.RejectChanges();
		}

		/// <summary>Re-reads one cached row from the database and refreshes the cached object in place.</summary>
		public void ReloadObjectFromTable(string tableName, Guid primaryKey)
		{
			EntityObject entity = objects.FirstOrDefault(o => o.table.Name == tableName && o.PrimaryKeyValue == primaryKey);
			if (entity == null) return;
			var rows = Read("SELECT * FROM \"" + tableName + "\" WHERE \"" + entity.table.PrimaryKey + "\" = @p0", new object[] { primaryKey });
			if (rows.Count > 0) entity.Reload(rows[0]);
		}

		public object FetchEntityList(string procedureName, params object[] nameValuePairs) =>
			FetchEntityListWithTimeout(procedureName, 30, nameValuePairs);

		public IEntityObjectList<T> FetchEntityList<T>(string procedureName, params object[] nameValuePairs) where T : EntityObject =>
			Fetch<T>(procedureName, 30, nameValuePairs);

		/// <summary>Calls the function of that name; the list is of the entity whose row type the function returns.</summary>
		public object FetchEntityListWithTimeout(string procedureName, int timeoutSeconds, params object[] nameValuePairs)
		{
			var rows = Read("SELECT t.typname FROM pg_proc p JOIN pg_type t ON t.oid = p.prorettype WHERE p.proname = @p0", new object[] { procedureName });
			string typeName = rows.Count == 0 ? null : (string)rows[0]["typname"];
			Type type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
				.FirstOrDefault(t => t.Name == typeName && typeof(EntityObject).IsAssignableFrom(t));
			if (type == null) throw new NeoException("Error getting data from Stored Procedure " + procedureName + ": no entity for its result");
			return GetType().GetMethod(nameof(Fetch), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
				.MakeGenericMethod(type).Invoke(this, new object[] { procedureName, timeoutSeconds, nameValuePairs });
		}

		IEntityObjectList<T> Fetch<T>(string procedureName, int timeoutSeconds, object[] nameValuePairs) where T : EntityObject
		{
			var names = new List<string>();
			var parameters = new List<object>();
			for (int i = 0; i + 1 < nameValuePairs.Length; i += 2)
			{
				names.Add("\"" + nameValuePairs[i].ToString().TrimStart('@') + "\" => @p" + parameters.Count);
				parameters.Add(nameValuePairs[i + 1]);
			}
			List<Dictionary<string, object>> rows;
			try
			{
				rows = Read("SELECT * FROM \"" + procedureName + "\"(" + string.Join(", ", names) + ")", parameters, timeoutSeconds);
			}
			catch (Exception ex)
			{
				throw new NeoException("Error getting data from Stored Procedure " + procedureName + ": " + ex.Message, ex);
			}
			var result = new EntityObjectList<T>();
			foreach (var row in rows)
			{
				T entity = Materialize<T>(Table(typeof(T)), row);
				if (entity != null) result.Add(entity);
			}
			return result;
		}

		/// <summary>Drops the context's cache; unsaved changes are lost.</summary>
		public void Dispose()
		{
			map.Clear();
			objects.Clear();
		}
	}
}
