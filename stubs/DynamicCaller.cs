// Stand-in for the outside library DynamicCall.DotNet, which no package registry serves: only the two
// Call forms that the loader uses. It loads the named assembly from the program's own folder, finds
// the type and the method by reflection, invokes it and returns its result.
using System;
using System.IO;
using System.Reflection;

namespace DynamicCall.DotNet
{
	public class DynamicCaller
	{
		public object Call(string dll, string typeName, string methodName, object[] args) => Call(dll, typeName, null, methodName, args);

		public object Call(string dll, string typeName, object instance, string methodName, object[] args)
		{
			var type = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dll)).GetType(typeName, true);
			return type.GetMethod(methodName, Type.GetTypeArray(args)).Invoke(instance, args);
		}
	}
}
