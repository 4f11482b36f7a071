/*
 * Adds an extension that reads a non-indexed property's value from a target object.
 */
using System.Reflection;

namespace PropertyAccessExtensions
{
	internal static class PropertyValueExtensions
	{
		public static object GetPropertyValue(this PropertyInfo property, object target)
			=> property.GetValue(target, null);
	}
}
