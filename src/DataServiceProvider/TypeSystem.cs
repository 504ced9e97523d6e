/*
 * Finds which IEnumerable<T> a type implements, so that GetIEnumerableElementType can report T or
 * null. FindIEnumerable tries arrays first, then the type's own generic arguments, then its
 * interfaces, then its base types, recursing until one matches.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace DataServiceProvider
{
    static class TypeSystem
    {
        public static Type GetIEnumerableElementType(Type type)
        {
            Type ienum = FindIEnumerable(type);
            if (ienum == null) { return null; }
            return ienum.GetGenericArguments()[0];
        }

        public static Type FindIEnumerable(Type seqType)
        {
            // String is excluded so it is not taken as a sequence of char; null ends the recursion
            // up the base types.
            if (seqType == null || seqType == typeof(string))
                return null;

            if (seqType.IsArray)
                return typeof(IEnumerable<>).MakeGenericType(seqType.GetElementType());

            // For List<int>, the argument int gives IEnumerable<int>, which List<int> implements,
            // so that is returned at once.
            if (seqType.IsGenericType)
            {
                foreach (Type arg in seqType.GetGenericArguments())
                {
                    Type ienum = typeof(IEnumerable<>).MakeGenericType(arg);
                    if (ienum.IsAssignableFrom(seqType))
                    {
                        return ienum;
                    }
                }
            }

            Type[] ifaces = seqType.GetInterfaces();

            if (ifaces != null && ifaces.Length > 0)
            {
                foreach (Type iface in ifaces)
                {
                    Type ienum = FindIEnumerable(iface);
                    if (ienum != null) { return ienum; }
                }
            }

            if (seqType.BaseType != null && seqType.BaseType != typeof(object))
            {
                return FindIEnumerable(seqType.BaseType);
            }

            return null;
        }
    }
}
