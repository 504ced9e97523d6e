/*
 * Converts a multi-field primary key to and from one space-separated string, in the field order
 * EntitiesFactory reports for the type.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;

namespace Briraria.Delo.Common
{
	internal static class CompositePKHelper
    {
        internal const char SeparatorChar = ' ';
        /// <summary>
        /// Lazily yields one field name and typed value per key field, so parse errors surface only
        /// as the result is enumerated. Every field but the last ends at the next space, and the
        /// last takes the rest of the string. For a long and a string key, "12 ab c" yields 12L and
        /// "ab c".
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, object>> ParseString(Type type, string compositePrimaryKey)
        {
            compositePrimaryKey = Uri.UnescapeDataString(compositePrimaryKey);  // нам могли подсунуть Uri - совместимую строку
            var pkFields = EntitiesFactory.GetPrimaryKeyInfo(type);
            for (int i = 0, pos = 0; i < pkFields.Length; ++i)
            {
                int posEnd = i == pkFields.Length - 1 ? compositePrimaryKey.Length : compositePrimaryKey.IndexOf(SeparatorChar, pos);
                // A missing separator before the last field means there are too few values; the
                // reported position is 1-based.
                if (posEnd == -1)
                    throw AppTrace.Err("Ошибка разбора строки в композитный ключ. В строке не хватает данных. Тип сущности = \"{0}\". Разбираемое значение = \"{1}\". Позиция = {2}",
                        type.FullName, compositePrimaryKey ?? String.Empty, i + 1);

                string fieldName = pkFields[i].Name;
                Type propType = type.GetProperty(fieldName).PropertyType;
                string s = compositePrimaryKey.Substring(pos, posEnd - pos);
                object val;
                // Only string, long, int and decimal key properties are supported, and Convert
                // throws on text that does not parse.
                if (propType == typeof(string))
                    val = s;
                else if (propType == typeof(long))
                    val = Convert.ToInt64(s);
                else if (propType == typeof(int))
                    val = Convert.ToInt32(s);
                else if (propType == typeof(decimal))
                    val = Convert.ToDecimal(s);
                else
                    throw AppTrace.Err("Ошибка разбора строки в композитный ключ. Невозможно преобразовать в тип {0}. Тип сущности = \"{1}\". Разбираемое значение = \"{2}\". Позиция = {3}. Преобразуемая строка = {4}", 
                        propType.FullName, type.FullName, compositePrimaryKey ?? String.Empty, i + 1, s ?? String.Empty);
                pos = posEnd + 1;

                yield return new KeyValuePair<string, object>(fieldName, val);
            }
        }

        /// <summary>
        /// Writes every key value followed by a space, then drops the trailing space. At least one
        /// key field is needed, since an empty builder would give ToString a length of -1.
        /// </summary>
        internal static string ComposeString(object refOrEntity)
        {
            bool isRef;
            if (refOrEntity is EntityBase)
                isRef = false;
            else if (refOrEntity is EntityBaseRef)
                isRef = true;
            else
                throw AppTrace.Err("Ошибка сборки композитного ключа в строку. Подан объект не являющийся ни Entity, ни Ref.");
            var sb = new StringBuilder();
            foreach(var ef in EntitiesFactory.GetPrimaryKeyInfo(refOrEntity.GetType()))
                sb.Append(isRef ? ((EntityBaseRef)refOrEntity)[ef.Name] : ((EntityBase)refOrEntity)[ef.Name]).Append(SeparatorChar);
            return sb.ToString(0, sb.Length - 1);
        }
    }
}
