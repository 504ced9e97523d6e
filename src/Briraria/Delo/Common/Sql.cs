/*
 * Maps the rows of a database reader onto plain objects of type T. PocoFillHelper builds, once per
 * T, a case-insensitive table of property setters emitted as IL. Fill matches the reader's column
 * names to those setters, creates one T per row and hands it to CursorFunc together with its row
 * number and the previous item. Sql.Read and Sql.Cursor default the arguments to read-only loading
 * and pass Fill as the result callback of WorkContext.Current.Head.Fill. PositionedArguments
 * exposes an object array as a dictionary whose keys are parameter names taken by position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Briraria.Delo.Entities;
using Briraria.Delo.DB;

namespace Briraria.Delo.Common
{
    /// <summary>
    /// CursorFunc must be set before Fill runs, because Fill calls it for every row without
    /// checking it.
    /// </summary>
    internal class PocoFillHelper<T> where T : new()
    {
        /// <summary>
        /// Receives the new item, its 1-based row number and the item from the previous row, or
        /// default(T) on the first row; returning false stops reading.
        /// </summary>
        public Func<T, int, T, bool> CursorFunc { get; set; }
        /// <summary>
        /// Each entry casts the strongly typed setter and passes the value as it is when it already
        /// has the exact type, otherwise converts it with Convert. The DateTimeOffset entry
        /// converts through Convert.ToDateTime and relies on the implicit DateTime to
        /// DateTimeOffset conversion.
        /// </summary>
        static readonly Dictionary<Type, Action<T, Delegate, object>> FastSetters = new()
        {
            {typeof(string), (self, setter, value) => ((Action<T, string>)setter)(self, (value as string) ?? Convert.ToString(value))},
            {typeof(bool), (self, setter, value) => ((Action<T, bool>)setter)(self, value is bool ? (bool)value: Convert.ToBoolean(value))},
            {typeof(short), (self, setter, value) => ((Action<T, short>)setter)(self, value is short ? (short) value : Convert.ToInt16(value))},
            {typeof(int), (self, setter, value) => ((Action<T, int>)setter)(self, value is int ? (int) value : Convert.ToInt32(value))},
            {typeof(long), (self, setter, value) => ((Action<T, long>)setter)(self, value is long ? (long) value : Convert.ToInt64(value))},
            {typeof(DateTime), (self, setter, value) => ((Action<T, DateTime>)setter)(self, value is DateTime ? (DateTime)value : Convert.ToDateTime(value))},
            {typeof(DateTimeOffset), (self, setter, value) => ((Action<T, DateTimeOffset>)setter)(self, value is DateTimeOffset ? (DateTimeOffset)value : Convert.ToDateTime(value))},
        };
        /// <summary>
        /// Filled once per T by the static constructor and only read after that; because keys
        /// ignore case, a column named NAME fills a property Name.
        /// </summary>
        static readonly Dictionary<string, Action<T, object>> PropertySetters =
        new Dictionary<string, Action<T, object>>(StringComparer.OrdinalIgnoreCase);
        static PocoFillHelper()
        {
            // Only properties with a public setter are mapped; read-only properties and properties
            // with non-public setters never receive column values.
            foreach (var propInfo in typeof(T).GetProperties().Where((x) => x.GetSetMethod() != null))
            {
                // Nullable properties are looked up by their underlying type, so an int? property
                // uses the int fast setter.
                Type destType = Nullable.GetUnderlyingType(propInfo.PropertyType) ?? propInfo.PropertyType;
                if (FastSetters.TryGetValue(destType, out var fastSetter))
                {
                    Delegate setter = CreateSetterByDynamicMethod(propInfo);
                    PropertySetters[propInfo.Name] = (context, o) => fastSetter(context, setter, o);
                }
                else
                {
                    // For a nullable value type destType is the underlying type, and the
                    // converted, boxed value still unboxes correctly to the Nullable property
                    // type.
                    Action<T, object> setter = (Action<T, object>)CreateSetterByDynamicMethod(propInfo, true);
                    // Other value types go through Convert.ChangeType first, because the emitted
                    // setter unboxes to the exact property type. For example, a decimal column can
                    // fill a double property, and an integer column an enum property through its
                    // underlying type. Reference types are passed as they are and cast
                    // inside the setter, so an incompatible value throws InvalidCastException.
                    if (destType.IsEnum)
                        PropertySetters[propInfo.Name] = (context, o) => setter(context, Enum.ToObject(destType, Convert.ChangeType(o, Enum.GetUnderlyingType(destType))));
                    else if (destType.IsValueType)
                        PropertySetters[propInfo.Name] = (context, o) => setter(context, Convert.ChangeType(o, destType));
                    else
                        PropertySetters[propInfo.Name] = (context, o) => setter(context, o);
                }
            }
        }
        /// <summary>
        /// Each column is resolved to a setter once before the loop, so the per-row work is only
        /// array lookups; columns with no matching property keep a null slot and are skipped.
        /// </summary>
        public void Fill(System.Data.Common.DbDataReader dbr, string[] names)
        {
            var readSetters = new Action<T, object>[dbr.FieldCount];
            for (int j = 0; j != dbr.FieldCount; j++)
            {
                string colName = dbr.GetName(j);
                if (PropertySetters.TryGetValue(colName, out Action<T, object> propSetter))
                    readSetters[j] = propSetter;
            }
            // cursorPos is incremented before each call, so the first row is passed as 1; prev is
            // null on the first row when T is a class.
            T prev = default(T);
            int cursorPos = 0;
            var values = new object[dbr.FieldCount];
            while (dbr.Read())
            {
                var item = new T();
                // GetValues fills the reused values array and returns how many values it copied,
                // at most FieldCount.
                var len = dbr.GetValues(values);
                for (int j = 0; j != len; j++)
                {
                    // A DBNull value leaves the property at whatever the constructor of T set,
                    // instead of writing null or a default.
                    if (values[j]!=DBNull.Value && readSetters[j]!=null)
                        readSetters[j](item, values[j]);
                }
                // On false the remaining rows stay unread, and that item is not kept as prev.
                if (!CursorFunc(item, ++cursorPos, prev))
                    break;
                prev = item;
            }

        }

        /// <summary>
        /// Emits a method equivalent to (obj, v) =&gt; obj.Prop = v. With isUnknownType the
        /// argument is object and is unboxed or cast to the property type; otherwise it has the
        /// property's non-nullable type and is wrapped into Nullable when needed. Visibility checks
        /// are skipped for the emitted method.
        /// </summary>
        private static Delegate CreateSetterByDynamicMethod(System.Reflection.PropertyInfo propertyInfo, bool isUnknownType = false)
        {
            Type propType = !isUnknownType ? Nullable.GetUnderlyingType(propertyInfo.PropertyType) ?? propertyInfo.PropertyType : typeof(object);
            var dynamicMethod = new System.Reflection.Emit.DynamicMethod("Set" + propertyInfo.Name, null, new Type[] { typeof(T), propType }, typeof(T), true);
            var ilGenerator = dynamicMethod.GetILGenerator();
            ilGenerator.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
            ilGenerator.Emit(System.Reflection.Emit.OpCodes.Ldarg_1);

            if (isUnknownType)
            {
                if (propertyInfo.PropertyType.IsValueType)
                    ilGenerator.Emit(System.Reflection.Emit.OpCodes.Unbox_Any, propertyInfo.PropertyType);
                else
                    ilGenerator.Emit(System.Reflection.Emit.OpCodes.Castclass, propertyInfo.PropertyType);
            }
            else
            {
                Type underlyingType = Nullable.GetUnderlyingType(propertyInfo.PropertyType);
                // For example, for an int? property the stack holds an int, and new
                // Nullable<int>(int) turns it into the int? that the setter expects.
                if (underlyingType != null) 
                    ilGenerator.Emit(System.Reflection.Emit.OpCodes.Newobj, propertyInfo.PropertyType.GetConstructor(new Type[] { underlyingType }));
            }
            ilGenerator.Emit(System.Reflection.Emit.OpCodes.Callvirt, propertyInfo.GetSetMethod());
            ilGenerator.Emit(System.Reflection.Emit.OpCodes.Ret);

            // The delegate type must match the emitted signature exactly: Action<T, object> in the
            // unknown case, otherwise Action<T, V>, which is the type FastSetters casts back to.
            Type delegateType = isUnknownType ? typeof(Action<T, object>) : typeof(Action<,>).MakeGenericType(typeof(T), propType);
            return dynamicMethod.CreateDelegate(delegateType);
        }
    }
    public class Sql
    {
        /// <summary>
        /// Applies LoadOptions.ReadOnly only when the caller gave none. A null args becomes a new
        /// CmdArguments, while given args are changed in place and returned.
        /// </summary>
        private static CmdArguments SetReadOnlyDefault(CmdArguments args)
        {
            if (args?.LoadOptions == null)
            {
                args = args ?? new CmdArguments();
                args.LoadOptions = LoadOptions.ReadOnly;
            }
            return args;
        }
        /// <summary>
        /// The cursor always returns true, so every row is collected, and the list stays empty when
        /// no rows are read.
        /// </summary>
        public static List<T> Read<T>(string cmdId, CmdArguments args = null) where T : new()
        {
            args = SetReadOnlyDefault(args);
            var f = new PocoFillHelper<T>();
            List<T> result = new List<T>();
            f.CursorFunc = (item, pos, prev) => { result.Add(item); return true; };
            WorkContext.Current.Head.Fill(cmdId, new TakeResult(f.Fill), args);
            return result;
        }
        /// <summary>
        /// Hands rows to cursorFunc one at a time without collecting them; the caller stops the
        /// read early by returning false.
        /// </summary>
        public static void Cursor<T>(string cmdId, Func<T, int, T, bool> cursorFunc, CmdArguments args = null) where T : new()
        {
            args = SetReadOnlyDefault(args);
            var f = new PocoFillHelper<T>();
            f.CursorFunc = cursorFunc;
            WorkContext.Current.Head.Fill(cmdId, new TakeResult(f.Fill), args);
        }

    }

    #region Arguments
    /// <summary>
    /// Looks up a key's position in the ParamDescCollection and uses it as the index into the
    /// argument array. Only the indexer, ContainsKey and enumeration work; every other member
    /// throws.
    /// </summary>
    internal class PositionedArguments : IDictionary<string, object>
    {
        /// <summary>
        /// Names used when LoadNames is not called: a single parameter a1, so only the key a1
        /// resolves, to args[0].
        /// </summary>
        static ParamDescCollection _def = new ParamDescCollection([new ParamDesc("a1", DataType.String, ParamType.Inc, 0)]);
        public PositionedArguments(params object[] args)
        {
            this.args = args;
        }
        /// <summary>
        /// The names must follow the order of the values; with names (id, name) and args (5, "x"),
        /// the key name maps to "x".
        /// </summary>
        public void LoadNames(ParamDescCollection paramDescList)
        {
            names = paramDescList;
        }
        private object[] args;
        private ParamDescCollection names = _def;

        #region IDictionary<string,object> Members

        object IDictionary<string, object>.this[string key]
        {
            get
            {
                return args[GetKeyIndex(key)];
            }
            set
            {
                args[GetKeyIndex(key)] = value;
            }
        }

        /// <summary>
        /// A name with no value at its position is rejected too; with three names and two args, the
        /// third name throws KeyNotFoundException.
        /// </summary>
        int GetKeyIndex(string key)
        {

            int j = names.IndexOf(key);
            if (j == -1 || j >= args.Length)
                throw new KeyNotFoundException(string.Format("Параметр с данным именем не найден. key='{0}'", key));
            return j;
        }

        /// <summary>
        /// Follows the same rule as GetKeyIndex but returns false instead of throwing, and treats a
        /// null name list as empty.
        /// </summary>
        bool IDictionary<string, object>.ContainsKey(string key)
        {
            if (names == null)
                return false;
            int j = names.IndexOf(key);

            return j != -1 && j < args.Length;

        }

        void IDictionary<string, object>.Add(string key, object value)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        ICollection<string> IDictionary<string, object>.Keys
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        bool IDictionary<string, object>.Remove(string key)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        bool IDictionary<string, object>.TryGetValue(string key, out object value)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        ICollection<object> IDictionary<string, object>.Values
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        #endregion

        #region ICollection<KeyValuePair<string,object>> Members

        void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        void ICollection<KeyValuePair<string, object>>.Clear()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        void ICollection<KeyValuePair<string, object>>.CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        int ICollection<KeyValuePair<string, object>>.Count
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        bool ICollection<KeyValuePair<string, object>>.IsReadOnly
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion

        #region IEnumerable<KeyValuePair<string,object>> Members

        /// <summary>
        /// Yields one pair for each value; values beyond the named positions get keys such as
        /// unknown2, so no value is dropped.
        /// </summary>
        IEnumerator<KeyValuePair<string, object>> IEnumerable<KeyValuePair<string, object>>.GetEnumerator()
        {
            for (int j = 0; j < args.Length; j++)
                yield return new KeyValuePair<string, object>(j < names.Count ? names[j].Name : "unknown" + j.ToString(), args[j]);
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            for (int j = 0; j < args.Length; j++)
                yield return new KeyValuePair<string, object>(j < names.Count ? names[j].Name : "unknown" + j.ToString(), args[j]);

        }

        #endregion

        /// <summary>
        /// Holds no values, so ContainsKey returns false for every key.
        /// </summary>
        public static PositionedArguments Empty = new PositionedArguments();
    }
    #endregion
}
