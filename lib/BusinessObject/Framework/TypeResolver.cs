using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;

namespace Framework.Activation
{
	/// <summary>Finds and creates types by name.</summary>
	public static class TypeResolver
	{
		static readonly ConcurrentDictionary<string, Type> found = new ConcurrentDictionary<string, Type>();

		/// <summary>The loaded type whose full or short name is <paramref name="name"/>, or null.</summary>
		public static Type GetTypeWithPartialName(string name) => found.GetOrAdd(name, n => Type.GetType(n)
			?? AppDomain.CurrentDomain.GetAssemblies().SelectMany(Types).FirstOrDefault(t => t.Name == n || t.FullName == n));

		/// <summary>A new instance of the type with that assembly-qualified name, or null when it cannot be made.</summary>
		public static object CreateInstance(string assemblyQualifiedName)
		{
			try
			{
				Type type = Type.GetType(assemblyQualifiedName);
				return type == null ? null : Activator.CreateInstance(type);
			}
			catch (Exception) { return null; }
		}

		static Type[] Types(Assembly assembly)
		{
			try { return assembly.GetTypes(); }
			catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
		}
	}
}
