// Stand-in for the Neo ORM: lists of entities and to-many relations.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Neo.Core
{
	public interface IEntityObjectList<T> : IList<T>, IList
	{
		new int Count { get; }
		new T this[int index] { get; set; }
		new void RemoveAt(int index);
		IEntityObjectList<T> Find(string qualifier, params object[] args);
		T FindFirst(string qualifier, params object[] args);
		void Sort(string propertyName);
		void Sort(string propertyName, SortDirection direction);
		void Sort(string[] propertyNames, SortDirection direction);
		void Sort(IComparer comparer);
	}

	public class EntityObjectList<T> : List<T>, IEntityObjectList<T>
	{
		public EntityObjectList() { }
		public EntityObjectList(IEnumerable<T> items) : base(items) { }

		/// <summary>Filters this list in memory.</summary>
		public IEntityObjectList<T> Find(string qualifier, params object[] args)
		{
			Qualifier q = Qualifier.Format(qualifier, args);
			return new EntityObjectList<T>(this.Where(item => q.Evaluate(item)));
		}

		public T FindFirst(string qualifier, params object[] args) => Find(qualifier, args).FirstOrDefault();

		public void Sort(string propertyName) => Sort(new[] { propertyName }, SortDirection.Ascending);

		public void Sort(string propertyName, SortDirection direction) => Sort(new[] { propertyName }, direction);

		/// <summary>Stable sort on several properties, all in the one direction.</summary>
		public void Sort(string[] propertyNames, SortDirection direction)
		{
			Comparison<T> compare = (a, b) =>
			{
				foreach (string name in propertyNames)
				{
					int c = TypeConvert.Compare(Qualifier.PathValue(a, name), Qualifier.PathValue(b, name));
					if (c != 0) return direction == SortDirection.Ascending ? c : -c;
				}
				return 0;
			};
			var sorted = this.Select((item, index) => (item, index)).ToList();
			sorted.Sort((x, y) => { int c = compare(x.item, y.item); return c != 0 ? c : x.index.CompareTo(y.index); });
			Clear();
			AddRange(sorted.Select(x => x.item));
		}

		public void Sort(IComparer comparer) => base.Sort((a, b) => comparer.Compare(a, b));
	}

	/// <summary>The children of an entity whose foreign key holds its key, read when asked.</summary>
	public class ObjectRelation<T> : IEnumerable<T> where T : EntityObject
	{
		readonly EntityObject owner;
		readonly string foreignKey;

		public ObjectRelation(EntityObject owner, string foreignKey) { this.owner = owner; this.foreignKey = foreignKey; }

		IEntityObjectList<T> Load() => owner.Context.Query<T>(new Comparison(foreignKey, "=", owner.PrimaryKeyValue));

		public int Count => Load().Count;
		public IEntityObjectList<T> GetReadOnlyList() => Load();
		public IEntityObjectList<T> Find(string qualifier, params object[] args) => Load().Find(qualifier, args);
		public T FindFirst(string qualifier, params object[] args) => Load().FindFirst(qualifier, args);

		public IEntityObjectList<T> GetSortedList(string propertyName, SortDirection direction)
		{
			IEntityObjectList<T> list = Load();
			list.Sort(propertyName, direction);
			return list;
		}

		public IEnumerator<T> GetEnumerator() => Load().GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
