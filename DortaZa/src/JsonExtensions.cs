/*
 * Adds extension methods that read JSON values as typed C# values and write C# values into JSON
 * objects and arrays. The readers check the value's ValueType and return null instead of throwing
 * when the value is a null reference or of another kind, and Get and TryConvert build on them to
 * fetch a property and unwrap a scalar. The writers do nothing on a null target and return the
 * target so calls can be chained. TrySet picks a Set overload from the runtime type of a boxed
 * value and uses ConvertsExactlyThroughDouble to refuse 64-bit integers that a double would
 * change.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DortaZa
{
    public static class JsonExtensions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static JsonObject AsObject(this IJsonValue value)
        {
            // The null-conditional turns a null reference into null, and a value of any other kind
            // also gives null, so callers can chain these readers without checking the type first.
            return value?.ValueType == JsonValueType.Object ? value.GetObject() : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string AsString(this IJsonValue value)
        {
            return value?.ValueType == JsonValueType.String ? value.GetString() : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static double? AsNumber(this IJsonValue value)
        {
            return value?.ValueType == JsonValueType.Number ? value.GetNumber() : (double?)null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int? AsInteger(this IJsonValue value)
        {
            // The explicit cast truncates toward zero, so a stored 2.9 reads as 2 and -2.9 as -2,
            // with no rounding.
            return value?.ValueType == JsonValueType.Number ? (int?)value.GetNumber() : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool? AsBool(this IJsonValue value)
        {
            return value?.ValueType == JsonValueType.Boolean ? value.GetBoolean() : (bool?)null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static JsonArray AsArray(this IJsonValue value)
        {
            return value?.ValueType == JsonValueType.Array ? value.GetArray() : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsNull(this IJsonValue value) => value == null || value.ValueType == JsonValueType.Null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IJsonValue Null() => JsonValue.Parse("null");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<KeyValuePair<string, JsonValue>> GetPropertyValues(this JsonObject value)
        {
            // Because this is an iterator, the null check and the key walk run only when
            // enumeration starts, not when the method is called; a null object gives an empty
            // sequence.
            if (value == null)
            {
                yield break;
            }

            foreach (var name in value.Keys)
            {
                var v = value.GetNamedValue(name);
                yield return new KeyValuePair<string, JsonValue>(name, v);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IJsonValue Get(this IJsonValue value, string name)
        {
            // The loop body runs at most once: it returns the property if the key is found and
            // otherwise breaks out to return null.
            for (var obj = value.AsObject(); obj != null;)
            {
                IJsonValue propertyValue = null;
                // A missing key and a value that is not an object both give null, while a key that
                // holds JSON null returns that value as stored, so IsNull is the check that covers
                // all three.
                if (obj.TryGetValue(name, out propertyValue))
                {
                    return propertyValue;
                }

                break;
            }

            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryConvert(this IJsonValue value, out object propertyValue)
        {
            while (true)
            {
                propertyValue = null;
                // A null reference or a JSON null succeeds with a null result.
                if (value.IsNull())
                {
                    return true;
                }

                switch (value.ValueType)
                {
                    case JsonValueType.Boolean:
                        propertyValue = value.AsBool().Value;
                        return true;
                    case JsonValueType.Number:
                        // Every number comes back boxed as a double, so a stored 3 is returned as
                        // 3.0 and not as an int.
                        propertyValue = value.AsNumber().Value;
                        return true;
                    case JsonValueType.String:
                        propertyValue = value.AsString();
                        return true;
                    case JsonValueType.Null:
                        propertyValue = null;
                        return true;
                    case JsonValueType.Array:
                    // Arrays and objects cannot be flattened to one scalar, so the method reports
                    // failure and leaves propertyValue null.
                    case JsonValueType.Object:
                    default:
                        return false;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static JsonObject Set(this JsonObject obj, string name, IJsonValue value) 
        {
            // A null object is skipped and null is returned, so a chain of Set calls on a missing
            // object does nothing.
            while (obj != null)
            {
                if (obj != null)
                {
                    obj.SetNamedValue(name, value);
                }

                break;
            }

            return obj;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static JsonObject Set(this JsonObject obj, string name, string value) => obj.Set(name, value != null ? JsonValue.CreateStringValue(value) : null);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static JsonObject Set(this JsonObject obj, string name, double value) => obj.Set(name, JsonValue.CreateNumberValue(value));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static JsonObject Set(this JsonObject obj, string name, int value) => obj.Set(name, JsonValue.CreateNumberValue(value));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static JsonObject Set(this JsonObject obj, string name, bool value) => obj.Set(name, JsonValue.CreateBooleanValue(value));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TrySet(this JsonObject obj, string name, object value)
        {
            for (; obj != null;)
            {
                // A null argument is written as an explicit JSON null and counts as success.
                if (value == null)
                {
                    obj.Set(name, JsonExtensions.Null());
                    return true;
                }

                var type = value.GetType();
                if (type != null)
                {
                    var nullableType = Nullable.GetUnderlyingType(type);
                    var valueType = nullableType != null ? nullableType : type;
                    if (valueType.TypeHandle.Equals(typeof(bool).TypeHandle))
                    {
                        obj.Set(name, Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else if (valueType.TypeHandle.Equals(typeof(int).TypeHandle) ||
                                valueType.TypeHandle.Equals(typeof(uint).TypeHandle) ||
                                valueType.TypeHandle.Equals(typeof(byte).TypeHandle) ||
                                valueType.TypeHandle.Equals(typeof(sbyte).TypeHandle) ||
                                valueType.TypeHandle.Equals(typeof(short).TypeHandle) ||
                                valueType.TypeHandle.Equals(typeof(ushort).TypeHandle) ||
                                valueType.TypeHandle.Equals(typeof(double).TypeHandle) ||
                                valueType.TypeHandle.Equals(typeof(float).TypeHandle) ||
                                valueType.TypeHandle.Equals(typeof(decimal).TypeHandle) ||
                                valueType.TypeHandle.Equals(typeof(uint).TypeHandle))
                    {
                        var d = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                        obj.Set(name, d);
                    }
                    else if (valueType.TypeHandle.Equals(typeof(long).TypeHandle) ||
                                valueType.TypeHandle.Equals(typeof(ulong).TypeHandle))
                    {
                        // Only 64-bit integers are checked, since a double holds integers exactly
                        // only up to 2^53. For example, 9007199254740993 becomes 9007199254740992
                        // as a double and converts back to a different long, so it throws instead
                        // of being stored.
                        if (!ConvertsExactlyThroughDouble(value, valueType))
                        {
                            throw new ArgumentOutOfRangeException(name, value, string.Format(System.Globalization.CultureInfo.InvariantCulture, "Value {0} is too large or too small, or cannot be represented exactly as a double value type. Consider using Windows.Foundation.Json.JsonValue.CreateNumberValue directly for '{1}'.", value, name));
                        }

                        var d = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                        obj.Set(name, d);
                    }
                    else if (valueType.TypeHandle.Equals(typeof(string).TypeHandle)
                                || valueType.TypeHandle.Equals(typeof(char).TypeHandle))
                    {
                        if (valueType.TypeHandle.Equals(typeof(string).TypeHandle))
                        {
                            obj.Set(name, value as string);
                        } else
                        {
                            // A char is stored as a one-character string.
                            obj.Set(name, value.ToString());
                        }
                    }
                    else if (valueType.TypeHandle.Equals(typeof(DateTime).TypeHandle))
                    {
                        obj.Set(name, ((DateTime)value).ToIsoString());
                    }
                    else if (valueType.TypeHandle.Equals(typeof(DateTimeOffset).TypeHandle))
                    {
                        // Only the DateTime part of the offset value is formatted, so the offset
                        // itself is not written.
                        obj.Set(name, ((DateTimeOffset)value).DateTime.ToIsoString());
                    }
                    else
                    {
                        // Any other type writes nothing and falls through to return false.
                        break;
                    }
                } else
                {
                    break;
                }

                // Reached only after one of the branches above has written the property.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks if a value converts to the given type the same way
        /// directly and through a double.
        /// </summary>
        /// <param name="v">
        /// The value to check.
        /// </param>
        /// <param name="type">
        /// The target type.
        /// </param>
        /// <returns>
        /// True if safelly convertable.
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool ConvertsExactlyThroughDouble(object v, System.Type type)
        {
            // The loop body runs once; it returns from the try or falls through to return false.
            for (; ; )
            {
                // Converting the original value straight to the target type gives the reference
                // result that the round trip must match.
                var x = Convert.ChangeType(v, type, System.Globalization.CultureInfo.InvariantCulture);
                var y = Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
                try
                {
                    // The double is converted back to the target type. For ulong.MaxValue the
                    // double is 2^64, which is out of range, so the OverflowException is caught
                    // and the result is false.
                    var z = Convert.ChangeType(y, type, System.Globalization.CultureInfo.InvariantCulture);
                    return x.Equals(z);
                }
                catch (InvalidCastException)
                {
                }
                catch (OverflowException)
                {
                }

                // Reached only when the conversion back from double threw, so the value is treated
                // as not exactly representable.
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static JsonArray Append(this JsonArray array, IJsonValue value)
        {
            // Runs at most once: a null array is skipped and returned unchanged, otherwise the
            // value is added at the end and the same array is returned for chaining.
            while (array != null)
            {
                array.Add(value);
                break;
            }

            return array;
        }
    }
}
