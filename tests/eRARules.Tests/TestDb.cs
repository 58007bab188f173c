using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Npgsql;

namespace eRARules.Tests
{
	/// <summary>Fresh databases made from db/*.sql (plus test data files) on the server of ERA_DB; dropped at process exit.</summary>
	public static class TestDb
	{
		public static readonly string Root = FindRoot();
		/// <summary>
		/// Switched to the postgres database so that CREATE and DROP DATABASE run while connected
		/// to a database other than the one being changed.
		/// </summary>
		static readonly string Server = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("ERA_DB") ?? "Host=localhost;Username=era;Password=era;Database=era") { Database = "postgres" }.ConnectionString;
		static readonly List<string> Created = new List<string>();

		/// <summary>
		/// WITH (FORCE) ends connections that are still open, so the drop works even if contexts
		/// were left open.
		/// </summary>
		static TestDb() => AppDomain.CurrentDomain.ProcessExit += (s, e) => { foreach (var db in Created) Exec(Server, $"DROP DATABASE IF EXISTS \"{db}\" WITH (FORCE)"); };

		public static string Create(params string[] dataFiles)
		{
			// The "N" format gives hex digits only, so the quoted name is a valid identifier.
			string name = "era_test_" + Guid.NewGuid().ToString("N");
			Exec(Server, $"CREATE DATABASE \"{name}\"");
			// Locked because tests in different classes can call Create in parallel.
			lock (Created) Created.Add(name);
			string cs = new NpgsqlConnectionStringBuilder(Server) { Database = name }.ConnectionString;
			// Ordinal sorting makes the script order the same under any culture.
			var files = Directory.GetFiles(Path.Combine(Root, "db"), "*.sql").OrderBy(f => f, StringComparer.Ordinal)
				.Concat(dataFiles.Select(f => Path.Combine(Root, "tests", "eRARules.Tests", "Data", f)));
			foreach (var f in files)
				Exec(cs, File.ReadAllText(f));
			return cs;
		}

		static void Exec(string cs, string sql)
		{
			using var con = new NpgsqlConnection(cs);
			con.Open();
			using var cmd = new NpgsqlCommand(sql, con);
			cmd.ExecuteNonQuery();
		}

		static string FindRoot()
		{
			var d = new DirectoryInfo(AppContext.BaseDirectory);
			while (!File.Exists(Path.Combine(d.FullName, "eRARules.sln")))
				d = d.Parent;
			return d.FullName;
		}
	}
}
