/*
 * Provides reflection extension methods, most of them one-line wrappers with fixed binding flags.
 * A few add behavior: a constructor check that counts value types as constructible, a property
 * listing that walks inherited interfaces, and a static-method lookup that throws instead of
 * returning null. Exception unwrapping edits the inner exception's stack trace through a private
 * Exception field that is looked up once.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;

namespace TypeReflectionExtensions
{
	internal static class TypeExtensions
	{
		public static Type GetBaseType(this Type type) => type.BaseType;
		public static bool IsStructType(this Type type) => type.IsValueType;
		public static bool IsGenericConstructed(this Type type) => type.IsGenericType;
		public static bool IsGenericDefinition(this Type type) => type.IsGenericTypeDefinition;
		public static bool IsInterfaceType(this Type type) => type.IsInterface;
		public static bool IsEnumType(this Type type) => type.IsEnum;
		public static bool IsDbNull(this object value) => value is DBNull;

		/// <summary>
		/// Returns true for any value type, since structs can always be created without arguments.
		/// Otherwise it looks for a parameterless instance constructor, which must be public unless
		/// non-public constructors are allowed.
		/// </summary>
		public static bool HasAccessibleConstructor(this Type type, bool allowPrivateConstructors)
		{
			var bindingAttributes = BindingFlags.Public | BindingFlags.Instance;
			if (allowPrivateConstructors)
				bindingAttributes = bindingAttributes | BindingFlags.NonPublic;

			return type.IsValueType
				|| type.GetConstructor(
					bindingAttributes,
					null,
					Type.EmptyTypes,
					null) != null;
		}

		public static TypeCode GetTypeCodeOf(this Type type) => Type.GetTypeCode(type);
		public static PropertyInfo GetPropertyNamed(this Type type, string name) => type.GetProperty(name);
		public static FieldInfo GetPublicStaticFieldNamed(this Type type, string name) => type.GetField(name, BindingFlags.Static | BindingFlags.Public);
		/// <summary>
		/// Looked up once for the whole class; GetField returns null when no such field exists, and
		/// UnwrapTargetException checks for that before use.
		/// </summary>
		private static readonly FieldInfo StackTraceField = typeof(Exception).GetField(KeyDecoder.CodePointText.hMTFThxcDUX(-2127786477 << 1 ^ 39392032), BindingFlags.Instance | BindingFlags.NonPublic);

		public static bool IsInstanceOf(this Type type, object o)
			=> type.IsInstanceOfType(o);

		public static IEnumerable<PropertyInfo> GetPropertiesWithVisibility(this Type type, bool includeNonPublic)
		{
			var binding = BindingFlags.Public | BindingFlags.Instance;

			if (includeNonPublic)
				binding |= BindingFlags.NonPublic;

			// Interfaces do not report the properties of the interfaces they extend, so those are
			// gathered from the type itself plus every interface it inherits.
			if (!type.IsInterface)
				return type.GetProperties(binding);

			var interfaces = new[]
			{
				type,
			}.Concat(type.GetInterfaces());

			return interfaces.SelectMany(i =>
				i.GetProperties(binding));
		}

		public static IEnumerable<PropertyInfo> GetPublicInstanceProperties(this Type type)
			=> type.GetPropertiesWithVisibility(includeNonPublic: false);

		public static IEnumerable<FieldInfo> GetPublicInstanceFields(this Type type)
			=> type.GetFields(BindingFlags.Public | BindingFlags.Instance);

		public static IEnumerable<MethodInfo> GetPublicStaticMethods(this Type type)
			=> type.GetMethods(BindingFlags.Public | BindingFlags.Static);

		/// <summary>
		/// Throws MissingMethodException naming the method and type instead of returning null;
		/// several overloads with that name make GetMethod throw AmbiguousMatchException.
		/// </summary>
		public static MethodInfo GetNonPublicStaticMethod(this Type type, string name)
		{
			return type.GetMethod(
				name,
				BindingFlags.NonPublic | BindingFlags.Static)
				?? throw new MissingMethodException(
					KeyDecoder.CodePointText.hMTFThxcDUX(305839565 >> 1 ^ 152916038) + name
					+ KeyDecoder.CodePointText.hMTFThxcDUX(-302103679 ^ -302101145) + type.FullName
					+ KeyDecoder.CodePointText.hMTFThxcDUX(1828941750 ^ 1828938048));
		}

		/// <summary>
		/// Matches only a public static method whose parameter types equal the given array exactly,
		/// and returns null when none does.
		/// </summary>
		public static MethodInfo GetPublicStaticMethodWithParameters(
			this Type type,
			string name,
			params Type[] parameterTypes)
			=> type.GetMethod(
				name,
				BindingFlags.Public | BindingFlags.Static,
				null,
				parameterTypes,
				null);

		public static MethodInfo GetPublicInstanceMethod(this Type type, string name)
			=> type.GetMethod(name, BindingFlags.Public | BindingFlags.Instance);

		/// <summary>
		/// Returns the inner exception so callers see the real failure instead of the reflection
		/// wrapper, or the wrapper itself when there is none; when the private field was found,
		/// decoded text is appended to the inner stack trace.
		/// </summary>
		public static Exception UnwrapTargetException(this TargetInvocationException ex)
		{
			var result = ex.InnerException;

			if (result == null)
				return ex;

			if (TypeExtensions.StackTraceField != null)
				TypeExtensions.StackTraceField.SetValue(result,
					result.StackTrace + KeyDecoder.CodePointText.hMTFThxcDUX(1207272540 ^ 1207274146));

			return result;
		}

		/// <summary>
		/// With inherit set to true, also searches base definitions of the property for TAttribute
		/// or derived attributes; an empty array means none were found.
		/// </summary>
		public static Attribute[] GetPropertyAttributes<TAttribute>(this PropertyInfo property)
			=> Attribute.GetCustomAttributes(property, typeof(TAttribute), true);
	}
}
