/*
 * Looks up a public instance property or method by name on an object's runtime type and invokes it
 * through InvokeMember, so the Word wrappers need no compile-time type library. A null target
 * raises ObjectDisposedException named after the member, because wrappers null their object once
 * it is released.
 */
using System;
using System.Reflection;

namespace Quarelix.Core.Interop
{
	public class Interop
	{
		internal object Get(object obj, string property, object[] args = null)
		{
			return Get<object>(obj, property, args);
		}
		internal T Get<T>(object obj, string property, object[] args = null)
		{
			if (obj == null)
				throw new ObjectDisposedException(property);
			if (args != null)
			{
				for (int i = 0; i < args.Length; i++)
				{
					// A null argument becomes Type.Missing, which late binding passes as an
					// omitted optional parameter, so Word keeps its default for it. The caller's
					// array is changed in place.
					if (args[i] == null)
						args[i] = Type.Missing;
				}
			}
			object value = obj.GetType().InvokeMember(property, BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty, null, obj, args);
			if (value == DBNull.Value)
				return default(T);
			Type type = typeof(T);
			// An enum result is first converted to Int32 so the final cast can unbox it as T.
			if (type.IsEnum)
				value = Convert.ToInt32(value);
			return (T) value;
		}

		internal void Set(object obj, string property, params object[] values)
		{
			if (obj == null)
				throw new ObjectDisposedException(property);
			obj.GetType().InvokeMember(property, BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty, null, obj, values);
		}

		internal object Call(object obj, string methodName, params object[] args)
		{
			return Call<object>(obj, methodName, args);
		}
		internal T Call<T>(object obj, string methodName, params object[] args)
		{
			if (obj == null)
				throw new ObjectDisposedException(methodName);
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == null)
					args[i] = Type.Missing;
			}
			return (T) obj.GetType().InvokeMember(methodName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, obj, args);
		}
	}
}
