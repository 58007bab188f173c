// Stand-in for the Neo ORM: the base of the generated entity factories.
using System;
using Neo.Core;

namespace Neo.Framework
{
	public class ObjectFactory<T> where T : EntityObject
	{
		public ObjectFactory(ObjectContext context) { Context = context; }

		public ObjectContext Context { get; }
		public IEntityMap EntityMap => new EntityMap();

		/// <summary>A new object registered for insert; its key is assigned at once.</summary>
		public T CreateObject() => (T)Context.CreateObject(typeof(T), null);
		public T CreateObject(Guid primaryKey) => (T)Context.CreateObject(typeof(T), primaryKey);
		public T FindObject(Guid primaryKey) => Context.GetObject<T>(primaryKey);
		public IEntityObjectList<T> FindAllObjects() => Context.Query<T>(null);
		public IEntityObjectList<T> Find(string qualifier, params object[] args) => Context.Query<T>(Qualifier.Format(qualifier, args));
		public IEntityObjectList<T> Find(IFetchSpecification fetchSpecification) => Context.Query<T>(fetchSpecification.Qualifier);
		public T FindFirst(string qualifier, params object[] args) { var list = Find(qualifier, args); return list.Count == 0 ? null : list[0]; }

		public T FindUnique(string qualifier, params object[] args)
		{
			var list = Find(qualifier, args);
			if (list.Count > 1) throw new NeoException("More than one " + typeof(T).Name + " matches " + qualifier);
			return list.Count == 0 ? null : list[0];
		}
	}
}
