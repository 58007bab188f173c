// Stand-in for the Neo ORM: the entity base class. A row is a dictionary of the table's columns
// (read from the database's catalog); typed properties of the generated entities read and write it.
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Runtime.CompilerServices;
using Neo.Core.Util;

namespace Neo.Core
{
	public interface IGeneralObject
	{
		object GetProperty(string propertyName);
		void SetProperty(string propertyName, object value);
	}

	public interface IEntityObject : IGeneralObject
	{
		ObjectContext Context { get; }
		bool IsDBNullValue(string name);
		void Delete();
		bool IsDeleted { get; }
		void RejectChanges();
		DataRowState RowState { get; }
	}

	/// <summary>Names the primary-key column when it is not the class name + "Uid".</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class PrimaryKeyAttribute : Attribute
	{
		public string Column { get; }
		public PrimaryKeyAttribute(string column) { Column = column; }
	}

	public abstract class EntityObject : IEntityObject
	{
		internal Dictionary<string, object> values;
		internal Dictionary<string, object> original;
		internal TableInfo table;
		DataRowState state = DataRowState.Detached;

		public ObjectContext Context { get; internal set; }
		public DataRowState RowState => state;
		public bool IsDeleted => state == DataRowState.Deleted;
		internal Guid PrimaryKeyValue => (Guid)values[table.PrimaryKey];

		internal void Attach(ObjectContext context, TableInfo info, Dictionary<string, object> row, DataRowState rowState)
		{
			Context = context;
			table = info;
			values = row;
			original = rowState == DataRowState.Added ? null : new Dictionary<string, object>(row);
			state = rowState;
		}

		internal void AcceptChanges()
		{
			original = new Dictionary<string, object>(values);
			state = DataRowState.Unchanged;
		}

		internal void MarkModified()
		{
			if (state == DataRowState.Unchanged) state = DataRowState.Modified;
		}

		protected T Get<T>([CallerMemberName] string column = null)
		{
			return (T)TypeConvert.To(Column(column), typeof(T));
		}

		protected void Set<T>(T value, [CallerMemberName] string column = null)
		{
			SetColumn(column, value);
		}

		protected T GetRelated<T>(string foreignKey) where T : EntityObject
		{
			object key = Column(foreignKey);
			return key == null ? null : Context.GetObject<T>((Guid)key);
		}

		protected void SetRelated(string foreignKey, EntityObject value)
		{
			SetColumn(foreignKey, value == null ? null : (object)value.PrimaryKeyValue);
		}

		protected ObjectRelation<T> GetRelation<T>(string foreignKey) where T : EntityObject
		{
			return new ObjectRelation<T>(this, foreignKey);
		}

		object Column(string column)
		{
			if (!values.TryGetValue(column, out object value))
				throw new InvalidPropertyException("Column " + column + " is not in table " + table.Name, null);
			return value;
		}

		internal void SetColumn(string column, object value)
		{
			if (state == DataRowState.Deleted) throw new NeoException("Cannot change a deleted " + table.Name);
			Column(column);
			object converted = value == null || value is DBNull ? null : TypeConvert.To(value, table.Columns[column]);
			if (Equals(values[column], converted)) return;
			values[column] = converted;
			MarkModified();
		}

		/// <summary>True when the column (or the foreign key of a to-one relation) holds DB null.</summary>
		public bool IsDBNullValue(string name)
		{
			if (!values.ContainsKey(name) && values.ContainsKey(name + "Uid")) name += "Uid";
			return Column(name) == null;
		}

		/// <summary>True when every column that the table declares NOT NULL has a value.</summary>
		public bool IsComplete
		{
			get
			{
				foreach (string column in table.Required)
					if (values[column] == null) return false;
				return true;
			}
		}

		public object GetProperty(string propertyName)
		{
			PropertyInfo property = GetType().GetProperty(propertyName);
			if (property != null && property.GetIndexParameters().Length == 0) return property.GetValue(this);
			if (values.ContainsKey(propertyName)) return values[propertyName];
			throw new InvalidPropertyException("No property " + propertyName + " on " + GetType().Name, null);
		}

		public void SetProperty(string propertyName, object value)
		{
			if (value == null || value is DBNull)
			{
				if (!values.ContainsKey(propertyName))
					throw new InvalidPropertyException("No column " + propertyName + " on " + GetType().Name, null);
				SetColumn(propertyName, null);
				return;
			}
			PropertyInfo property = GetType().GetProperty(propertyName);
			if (property != null && property.CanWrite)
				property.SetValue(this, TypeConvert.To(value, property.PropertyType));
			else if (values.ContainsKey(propertyName))
				SetColumn(propertyName, value);
			else
				throw new InvalidPropertyException("No property " + propertyName + " on " + GetType().Name, null);
		}

		public void Delete()
		{
			if (state == DataRowState.Added) Context.Forget(this);
			else state = DataRowState.Deleted;
		}

		/// <summary>Returns this entity to its original values; a new entity leaves its context.</summary>
		public void RejectChanges()
		{
			if (state == DataRowState.Added) { Context.Forget(this); return; }
			values = new Dictionary<string, object>(original);
			state = DataRowState.Unchanged;
		}

		internal void Detach()
		{
			state = DataRowState.Detached;
		}

		internal void Reload(Dictionary<string, object> row)
		{
			values = row;
			AcceptChanges();
		}

		public override string ToString()
		{
			return GetType().Name + " " + (values != null && values.TryGetValue(table.PrimaryKey, out object key) ? key : "");
		}
	}
}
