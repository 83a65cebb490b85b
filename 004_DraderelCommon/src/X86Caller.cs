using System;
using System.Linq;
using System.Reflection;

namespace Draderel.Common
{
	/// <summary>
	/// Calls a method of an external (x86) assembly by name, such as the JTL-Wawi extern library.
	/// The assembly is loaded into this process, so for an x86-only assembly the program has to
	/// run as a 32-bit process.
	/// </summary>
	public static class X86Caller
	{
		/// <summary>
		/// Loads the assembly at assemblyPath and calls methodName with args on the type named
		/// typeName, or, if the assembly has no type of that name, on the public type that declares
		/// such a method. An instance method is called on a new instance. Each argument is
		/// converted to the parameter type.
		/// </summary>
		public static object Call(string typeName, string methodName, string assemblyPath, params object[] args)
		{
			Assembly assembly = Assembly.LoadFrom(assemblyPath);
			Func<Type, MethodInfo> find = type => type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
				.FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == args.Length);

			Type[] types = assembly.GetExportedTypes();
			Type target = types.FirstOrDefault(t => (t.Name == typeName || t.FullName.EndsWith("." + typeName)) && find(t) != null)
				?? types.FirstOrDefault(t => find(t) != null);
			if (target == null)
				throw new MissingMethodException(typeName, methodName);

			MethodInfo method = find(target);
			ParameterInfo[] parameters = method.GetParameters();
			object[] converted = args.Select((arg, i) => arg == null || parameters[i].ParameterType.IsInstanceOfType(arg)
				? arg
				: Convert.ChangeType(arg, parameters[i].ParameterType)).ToArray();
			object instance = method.IsStatic ? null : Activator.CreateInstance(target);
			return method.Invoke(instance, converted);
		}
	}
}
