// Stand-in for the Neo ORM: qualifiers ("Prop = {0} AND (A.B IN ({1}, {2}) OR C != {3})"). A qualifier is
// evaluated against objects in memory, and turned into a WHERE clause that selects at least the matching rows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Neo.Core
{
	public interface IEntityMap { }

	class EntityMap : IEntityMap { }

	public interface IFetchSpecification
	{
		IEntityMap EntityMap { get; }
		Qualifier Qualifier { get; set; }
	}

	public class FetchSpecification : IFetchSpecification
	{
		public FetchSpecification() { }
		public FetchSpecification(IEntityMap entityMap) { EntityMap = entityMap; }
		public IEntityMap EntityMap { get; }
		public Qualifier Qualifier { get; set; }
	}

	public abstract class Qualifier
	{
		public abstract bool Evaluate(object target);
		internal abstract string ToSql(TableInfo table, List<object> parameters);

		/// <summary>Parses a qualifier format whose {n} placeholders take the arguments by position.</summary>
		public static Qualifier Format(string format, params object[] args)
		{
			var tokens = Regex.Matches(format, @"\{\d+\}|[A-Za-z_][\w.]*|!=|<>|<=|>=|[=<>(),]").Select(m => m.Value).ToList();
			int position = 0;
			Qualifier result = ParseOr(tokens, ref position, args ?? new object[] { null });
			if (position != tokens.Count) throw new NeoException("Cannot parse qualifier: " + format);
			return result;
		}

		static Qualifier ParseOr(List<string> t, ref int i, object[] args)
		{
			Qualifier left = ParseAnd(t, ref i, args);
			while (i < t.Count && t[i].Equals("OR", StringComparison.OrdinalIgnoreCase)) { i++; left = new Logical(left, ParseAnd(t, ref i, args), true); }
			return left;
		}

		static Qualifier ParseAnd(List<string> t, ref int i, object[] args)
		{
			Qualifier left = ParseFactor(t, ref i, args);
			while (i < t.Count && t[i].Equals("AND", StringComparison.OrdinalIgnoreCase)) { i++; left = new Logical(left, ParseFactor(t, ref i, args), false); }
			return left;
		}

		static Qualifier ParseFactor(List<string> t, ref int i, object[] args)
		{
			if (t[i] == "(")
			{
				i++;
				Qualifier inner = ParseOr(t, ref i, args);
				i++;
				return inner;
			}
			string path = t[i++];
			string op = t[i++].ToUpperInvariant();
			if (op != "IN") return new Comparison(path, op, Argument(t[i++], args));
			var values = new List<object>();
			for (i++; t[i] != ")"; i++)
				if (t[i] != ",") values.Add(Argument(t[i], args));
			i++;
			return new InList(path, values);
		}

		static object Argument(string token, object[] args)
		{
			if (token.Equals("null", StringComparison.OrdinalIgnoreCase)) return null;
			return args[int.Parse(token.Trim('{', '}'))];
		}

		/// <summary>The value of a property path; dotted paths go through to-one relations.</summary>
		internal static object PathValue(object target, string path)
		{
			foreach (string name in path.Split('.'))
			{
				if (target == null) return null;
				if (target is EntityObject entity && entity.values.TryGetValue(name, out object value)) target = value;
				else if (target is IGeneralObject general) target = general.GetProperty(name);
				else target = target.GetType().GetProperty(name).GetValue(target);
			}
			return target;
		}
	}

	class Logical : Qualifier
	{
		readonly Qualifier left, right;
		readonly bool or;
		public Logical(Qualifier left, Qualifier right, bool or) { this.left = left; this.right = right; this.or = or; }
		public override bool Evaluate(object target) => or ? left.Evaluate(target) || right.Evaluate(target) : left.Evaluate(target) && right.Evaluate(target);
		internal override string ToSql(TableInfo table, List<object> parameters) =>
			"(" + left.ToSql(table, parameters) + (or ? " OR " : " AND ") + right.ToSql(table, parameters) + ")";
	}

	class Comparison : Qualifier
	{
		readonly string path, op;
		readonly object value;
		public Comparison(string path, string op, object value) { this.path = path; this.op = op == "<>" ? "!=" : op; this.value = value; }

		public override bool Evaluate(object target)
		{
			object actual = PathValue(target, path);
			if (op == "LIKE")
				return actual != null && value != null && Regex.IsMatch(actual.ToString(),
					"^" + Regex.Escape(value.ToString()).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			if (value == null || value is DBNull) return op == "=" ? actual == null : op == "!=" && actual != null;
			if (actual == null) return false;
			int c = TypeConvert.Compare(actual, value);
			switch (op)
			{
				case "=": return c == 0;
				case "!=": return c != 0;
				case "<": return c < 0;
				case ">": return c > 0;
				case "<=": return c <= 0;
				default: return c >= 0;
			}
		}

		internal override string ToSql(TableInfo table, List<object> parameters)
		{
			if (!table.Columns.TryGetValue(path, out Type type)) return "TRUE";
			string column = "\"" + path + "\"";
			if (value == null || value is DBNull) return op == "=" ? column + " IS NULL" : op == "!=" ? column + " IS NOT NULL" : "FALSE";
			if (op == "LIKE") { parameters.Add(value.ToString()); return column + "::text ILIKE @p" + (parameters.Count - 1); }
			try { parameters.Add(TypeConvert.To(value, type)); }
			catch (Exception) { return "TRUE"; }
			return column + " " + (op == "!=" ? "<>" : op) + " @p" + (parameters.Count - 1);
		}
	}

	class InList : Qualifier
	{
		readonly string path;
		readonly List<object> values;
		public InList(string path, List<object> values) { this.path = path; this.values = values; }
		public override bool Evaluate(object target)
		{
			object actual = PathValue(target, path);
			return actual != null && values.Any(v => v != null && TypeConvert.Compare(actual, v) == 0);
		}
		internal override string ToSql(TableInfo table, List<object> parameters)
		{
			if (!table.Columns.TryGetValue(path, out Type type)) return "TRUE";
			var names = new List<string>();
			try
			{
				foreach (object v in values.Where(v => v != null)) { parameters.Add(TypeConvert.To(v, type)); names.Add("@p" + (parameters.Count - 1)); }
			}
			catch (Exception) { return "TRUE"; }
			return names.Count == 0 ? "FALSE" : "\"" + path + "\" IN (" + string.Join(", ", names) + ")";
		}
	}
}

namespace Neo.Core.Qualifiers
{
	/// <summary>Builds an AND-ed qualifier in code.</summary>
	public class DynamicQualifier
	{
		public enum ComparisonType { EqualTo, NotEqualTo }
		static readonly string[] operators = { "=", "!=" };
		readonly List<Qualifier> parts = new List<Qualifier>();
		readonly List<object> parameters = new List<object>();

		public object[] Parameters => parameters.ToArray();

		public Qualifier Qualifer => parts.Count == 0 ? null : parts.Aggregate((a, b) => new Logical(a, b, false));

		public void AppendCondition(string property, object value) => AppendCondition(property, ComparisonType.EqualTo, value);

		public void AppendCondition(string property, ComparisonType comparison, object value)
		{
			parts.Add(new Comparison(property, operators[(int)comparison], value));
			parameters.Add(value);
		}

		/// <summary>Case-insensitive match of the value anywhere in the property.</summary>
		public void AppendConditionLike(string property, string value) => AppendConditionLike(property, value, true, true);

		public void AppendConditionLike(string property, string value, bool wildcardBefore, bool wildcardAfter)
		{
			string pattern = (wildcardBefore ? "%" : "") + value + (wildcardAfter ? "%" : "");
			parts.Add(new Comparison(property, "LIKE", pattern));
			parameters.Add(pattern);
		}

		public void AppendInCondition(string property, Guid[] values)
		{
			parts.Add(new InList(property, values.Cast<object>().ToList()));
			parameters.AddRange(values.Cast<object>());
		}
	}
}
