/*
 * Deep-copies an object graph by reflection. Primitives, enums and strings are shared, arrays are
 * rebuilt element by element, and other objects are created with Activator and have each instance
 * field, including those of base classes, cloned recursively.
 */
using System;
using System.Reflection;

internal static class ObjectCloner {
	public static T Clone<T>(T source) {
		#region Fail-fast argument validations

		if(source == null) {
			throw new ArgumentNullException("source");
		}

		#endregion

		return (T)Clone((Object)source);
	}

	private static Object Clone(Object source) {
		if(source == null) {
			return null;
		}

		Type type = source.GetType();

		if(type.IsPrimitive == true) {
			return source;
		}
		else if(type.IsEnum == true) {
			return source;
		}
		else if(type == typeof(String)) {
			return source;
		}
		else if(type.IsArray == true) {
			Type arrayType = type.GetElementType();
			Array sourceArray = (source as Array);
			Array cloneArray = Array.CreateInstance(arrayType, sourceArray.Length);
			for(Int32 i = 0; i < sourceArray.Length; i++) {
				cloneArray.SetValue(ObjectCloner.Clone(sourceArray.GetValue(i)), i);
			}

			return cloneArray;
		}
		else if(type.IsClass == false && type.IsValueType == false) {
			return source;
		}
		else {
			Object clone = Activator.CreateInstance(source.GetType());
			// DeclaredOnly plus the BaseType walk reaches private base-class fields, which
			// GetFields on the derived type alone would omit.
			for(Type t = type; t != null; t = t.BaseType) foreach(FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)) {
				Object value = field.GetValue(source);
				// Null fields are skipped, so the clone keeps whatever value the constructor
				// assigned.
				if(value == null) {
					continue;
				}

				field.SetValue(clone, ObjectCloner.Clone(value));
			}

			return clone;
		}
	}
}
