// Stand-in for the Neo ORM: small value types, exceptions and the value conversions of the column store.
using System;
using System.Globalization;

namespace Neo.Core
{
	public enum SortDirection { Ascending, Descending }

	public class NeoException : Exception
	{
		public NeoException(string message) : base(message) { }
		public NeoException(string message, Exception inner) : base(message, inner) { }
	}

	/// <summary>A date value of the ORM; compares by value.</summary>
	public class NeoDate
	{
		public DateTime Value { get; }
		public NeoDate(DateTime value) { Value = value; }
		public static NeoDate Today => new NeoDate(DateTime.Today);
		public static implicit operator NeoDate(DateTime value) => new NeoDate(value);
		public static implicit operator DateTime(NeoDate value) => value.Value;
		public static bool operator ==(NeoDate a, NeoDate b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
		public static bool operator !=(NeoDate a, NeoDate b) => !(a == b);
		public override bool Equals(object obj) => obj is NeoDate d && d.Value == Value;
		public override int GetHashCode() => Value.GetHashCode();
		public override string ToString() => Value.ToString(CultureInfo.CurrentCulture);
	}

	static class TypeConvert
	{
		/// <summary>Converts a stored or given value to the type of a property or column; null stays null (default for value types).</summary>
		public static object To(object value, Type target)
		{
			if (value is NeoDate nd) value = nd.Value;
			Type inner = Nullable.GetUnderlyingType(target);
			if (value == null || value is DBNull)
				return inner != null || !target.IsValueType ? null : Activator.CreateInstance(target);
			target = inner ?? target;
			if (target.IsInstanceOfType(value)) return value;
			if (value.GetType().IsEnum) value = Convert.ToInt64(value);
			if (target == typeof(object)) return value;
			if (target == typeof(NeoDate)) return new NeoDate(Convert.ToDateTime(value, CultureInfo.InvariantCulture));
			if (target.IsEnum) return value is string s ? Enum.Parse(target, s) : Enum.ToObject(target, Convert.ToInt64(value));
			if (target == typeof(Guid)) return value is byte[] b ? new Guid(b) : Guid.Parse(value.ToString());
			if (target == typeof(string)) return Convert.ToString(value, CultureInfo.InvariantCulture);
			if (target == typeof(bool) && value is string text) return text == "1" || bool.Parse(text);
			return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
		}

		/// <summary>Brings a value to the form used when comparing: numbers as decimal, dates as DateTime.</summary>
		public static object Comparable(object value)
		{
			switch (value)
			{
				case null: case DBNull _: return null;
				case NeoDate d: return d.Value;
				case Enum e: return Convert.ToDecimal(e);
				case bool b: return b ? 1m : 0m;
				case byte _: case short _: case int _: case long _: case float _: case double _: case decimal _:
					return Convert.ToDecimal(value);
				default: return value;
			}
		}

		public static int Compare(object a, object b)
		{
			a = Comparable(a); b = Comparable(b);
			if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
			if (a is Guid && b is string sb) b = Guid.TryParse(sb, out Guid gb) ? gb : (object)sb;
			if (b is Guid && a is string sa) a = Guid.TryParse(sa, out Guid ga) ? ga : (object)sa;
			if (a is string x && b is string y) return string.CompareOrdinal(x, y);
			if (a.GetType() != b.GetType()) return string.CompareOrdinal(a.ToString(), b.ToString());
			return ((IComparable)a).CompareTo(b);
		}
	}
}

namespace Neo.Core.Util
{
	public class InvalidPropertyException : ApplicationException
	{
		public InvalidPropertyException(string message, Exception nestedEx) : base(message, nestedEx) { }
	}
}
