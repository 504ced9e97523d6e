/*
 * A session object that stores nothing itself: the indexer forwards reads to GetVal and writes to
 * SetVal or Remove, which the caller must assign beforehand.
 */
using System;

namespace System.Web.DI
{
    public class HttpSessionState
    {
        [Obsolete("Используйте WorContext.Current.WSID")]
        public string SessionID { get; set; }
        public bool IsReadOnly { get; set; }

        public Func<string, object> GetVal { get; set; }

        public Action<string, object> SetVal { get; set; }

        public Action<string> Remove { get; set; }

        public object this[string key]
        {
            get
            {
                return GetVal(key);
            }
            set
            {
                // Assigning null removes the key instead of storing null, so a later read gets
                // whatever GetVal returns for a missing key.
                if (value == null)
                {
                    Remove(key);
                }
                else
                {
                    SetVal(key, value);
                }
            }
        }
    }

}
