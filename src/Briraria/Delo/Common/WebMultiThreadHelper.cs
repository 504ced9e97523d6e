using System;
using System.Collections.Generic;
using Briraria.Delo.Diagnostics;

namespace Briraria.Delo.Common
{
    /// <summary>
    /// Методы для передачи инфомации Trace.log и FullSessionLog.log в случае многопоточного выполнения
    /// Обертка к методам ContextInformationMvcApplication, переделанная метода работы с Dictionary
    /// для исключения try/catch.
    /// </summary>
    [Obsolete]
    public static class WebMultiThreadHelper
    {
        /// <summary>
        /// Информация о текущем пользователе
        /// </summary>
        private static Dictionary<String, String> _userInfo;

        /// <summary>
        /// Объект для блокировки вставки нового подключения при записи в Dictionary
        /// </summary>
        private static Object _lockObject;

        static WebMultiThreadHelper()
        {
            _lockObject = new Object();
            _userInfo = new Dictionary<String, String>();
        }

        /// <summary>
        /// Получить значение элемента словаря
        /// особенность - в случае отсутсвия элемента - посылаем пустую строку
        /// </summary>
        private static String Get(String key)
        {
            // A missing key yields an empty string, never null.
            var sNVal = String.Empty;
            var ts = _userInfo;

            // Reads take no lock: Set never changes a dictionary in place, it publishes a new
            // copy, so a reader always sees one whole snapshot.
            if (ts.ContainsKey(key))
            {
                sNVal = ts[key];
            }

            return sNVal;
        }

        /// <summary>
        /// Установить значение элемента словаря
        /// </summary>
        private static void Set(String key, String value)
        {
            // The lock serializes writers only, so two concurrent Set calls cannot copy the same
            // snapshot and lose each other's key.
            lock (_lockObject)
            {
                // Copy-on-write: each write costs a full copy of the dictionary, which is
                // acceptable only while the store stays small.
                var tsNew = new Dictionary<String, String>(_userInfo);
                if (tsNew.ContainsKey(key))
                {
                    tsNew[key] = value;
                }
                else
                {
                    tsNew.Add(key, value);
                }

                // Swapping the reference publishes the new snapshot to readers in a single
                // assignment.
                _userInfo = tsNew;
            }
        }

        /// <summary>
        /// Tracing hooks are kept for callers but do nothing.
        /// </summary>
        public static void RememberContextUserNameForHttpRequest(String sessionID)
        {
        }

        public static void InitContextUserNameForHttpRequest(String sessionID)
        {
        }

        public static void InitializeDeloTraceContext(string sessionID, string applicationPath, string path, string correlationKey = null)
        {
        }

        public static void CleanupDeloTraceContext(string sessionId, string requestUrl, bool bufTrace = true)
        {
        }
    }
}
