/*
 * Renders a command's named arguments as trace text, deferring the work until ToString is called.
 * ToString first lets positioned arguments take names from the command's parameter list, then
 * Format writes key='value'; pairs, with search arguments expanding their parts recursively.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

using Briraria.Delo.DB;
using Briraria.Delo.Common;

namespace Briraria.Delo.App
{
    internal struct NamedArgsTraceWrapper
    {
        private IDictionary<string, object> _namedArguments;
        private CmdDesc _cmdDesc;
        
        public static NamedArgsTraceWrapper Wrap(IDictionary<string, object> namedArguments, CmdDesc cmdDesc)
        {
            return new NamedArgsTraceWrapper { _namedArguments = namedArguments, _cmdDesc = cmdDesc };
        }

        private static string Format(IDictionary<string, object> dic)
        { 
            var rslt = "";

            if (dic is SearchArguments)
            {
                var sa = (SearchArguments)dic;

                rslt = String.Format("Criteria='{0}';OrderBy='{1}';RecordsPerPage='{2}';StartRowIndex='{3}';TotalRecords='{4}';. ",
                    new TraceDictionary(sa.Criteria), sa.OrderBy, sa.RecordsPerPage, sa.StartRowIndex, sa.TotalRecords);

                foreach (var part in sa.Parts)
                {
                    // Each part is itself formatted by a recursive Format call and appended as ".
                    // Part 'type' {...}".
                    rslt = String.Format("{0}. Part '{1}' {{{2}}}", rslt, part.PartType, Format(part));
                }
            }
            else
            { 
                foreach (var kvp in dic)
                {
                    var valueObj = kvp.Value;

                    // Nested dictionaries are wrapped in TraceDictionary for printing.
                    if (kvp.Value is IDictionary) valueObj = new TraceDictionary((IDictionary)kvp.Value);
                    // Only the first 50 bytes appear as hex, followed by the full length, so a
                    // 3-byte array prints as "[01-02-03 L3}".
                    if (kvp.Value is byte[]) valueObj = String.Format("[{0} L{1}}}", 
                        BitConverter.ToString(((byte[])kvp.Value).Take(50).ToArray()), ((byte[])kvp.Value).Length);

                    rslt = String.Format("{0}{1}='{2}';", rslt, kvp.Key, valueObj);
                }
            }

            return rslt;
        }

        public override string ToString()
        {
            // A null dictionary gives fixed text rather than failing.
            if (_namedArguments == null) return "[нет]";

            var pa = _namedArguments as PositionedArguments;

            // Names are loaded into the wrapped object itself before formatting, so keys print as
            // parameter names.
            if (pa != null) pa.LoadNames(_cmdDesc.ParamDescList);

            return Format(_namedArguments);
        }
    }
}
