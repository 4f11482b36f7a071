/*
 * Calls instance methods and reads private instance or static fields by name through reflection.
 * When a member is missing it logs an error to the Unity console and returns null or the default
 * of T, so callers get no exception for a missing member.
 */
using System;
using System.Linq;
using System.Reflection;

using Debug = UnityEngine.Debug;

namespace ReflectionHelpers
{
    internal class ReflectionAccess
    {
        internal static object InvokeMethod(object instance, string name, object[] args = null) {
            MethodInfo method = instance.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic);
            if (method == null) {
                // The lookup tries non-public instance methods first. Only when none matches does
                // it look up the method by name and the runtime types of the arguments, which
                // GetMethod limits to public members. Each element of args must be non-null
                // because its GetType is read.
                Type[] argTypes = args == null ? Type.EmptyTypes : args.Select(arg => arg.GetType()).ToArray();
                method = instance.GetType().GetMethod(name, argTypes);
            }
            if (method == null) {
                Debug.LogError(KeyDecoder.CodePointText.Decode(1542) + instance.GetType() + KeyDecoder.CodePointText.Decode(1552) + name);
                return null;
            }
            // args is passed straight through, so a null args calls a method that takes no
            // parameters.
            return method.Invoke(instance, args);
        }

        public static T GetFieldValue<T>(object instance, string name) {
            FieldInfo field = instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null) {
                Debug.LogError(KeyDecoder.CodePointText.Decode(1572) + name + KeyDecoder.CodePointText.Decode(1582) + instance.GetType() + KeyDecoder.CodePointText.Decode(1596));
                return default(T);
            }
            // The cast unboxes or converts the stored value to T, so a field holding another type
            // throws instead of logging.
            return (T)field.GetValue(instance);
        }

        public static T GetStaticFieldValue<T>(Type type, string name) {
            FieldInfo field = type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic);
            if (field == null) {
                Debug.LogError(KeyDecoder.CodePointText.Decode(1572) + name + KeyDecoder.CodePointText.Decode(1582) + type + KeyDecoder.CodePointText.Decode(1596));
                return default(T);
            }
            // Null is passed as the target because the field is static.
            return (T)field.GetValue(null);
        }
    }
}
