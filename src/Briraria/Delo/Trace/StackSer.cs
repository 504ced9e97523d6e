/*
 * Captures stack traces and stands a short key in for them in text output, the key being the MD5
 * hex of the trace string. StackSerKnown keeps each distinct trace with its key in memory. About a
 * second after a new trace appears, a background task writes all known traces to stacks.log in the
 * configured logs directory, framing each one with '--key' lines. Runs of System and Microsoft
 * frames are collapsed to their first line followed by dots.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Concurrent;
using Briraria.Delo.Abstractions.DI;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Briraria.Delo.Trace
{
    internal class StackSer
    {
        internal StackTrace st;

        public StackSer(StackTrace stack = null)
        {
             // Skipping one frame leaves out this constructor, so the trace starts at the caller;
             // true captures file and line information.
             st = stack ?? new StackTrace(1, true);
        }

        public StackSer(Exception ex)
        {
            st = new StackTrace(ex, true);
        }

        public override string ToString()
        {
            // Placing a StackSer in a message writes only its key; the full stack is written once
            // to stacks.log.
            return StackSerKnown.Register(this);
        }

        public string Stack2string()
        {
            return st.ToString();
        }
    }

    internal static class StackSerKnown
    {
        private static ConcurrentDictionary<string, string> known = new ConcurrentDictionary<string, string>();

        private static Task writer = null;

        public static string Register(StackSer sts)
        {
            var stString = sts.Stack2string();

            // The same trace text always maps to the same key, since the key is a hash of that
            // text.
            if (known.TryGetValue(stString, out var ret))
                return ret;

            var key = CreateKey(stString);
            known.TryAdd(stString, key);

            StartWriter();

            return key;
        }

        public static string CreateKey(string stack)
        {
            // The 16-byte hash becomes 32 lowercase hex characters.
            MD5 md5 = MD5.Create();
            var bytes = UTF8Encoding.UTF8.GetBytes(stack);
            var hash = md5.ComputeHash(bytes);
            var sb = new StringBuilder();

            foreach (var b in hash)
            {
                sb.AppendFormat("{0:x2}", b);
            }
            return sb.ToString();
        }

        static void StartWriter()
        {
            if (writer != null)
                return;
            writer = Task.Run(async () =>
            {
                await Task.Delay(1000);
                // Cleared before the write starts, so a trace registered during the write
                // schedules another pass.
                writer = null;

                // Every known stack is written each time, not just the new ones; one write at a
                // time, so two writers never open the file at once.
                lock (known)
                    Write(known.ToArray());

            });
        }

        static void Write(KeyValuePair<string, string>[] keyValuePairs)
        {
            var cfg = StaticServiceProvider.GetService<IConfiguration>();
            // With the default empty setting, the file path is relative to the current directory.
            var logsDir = cfg.GetValue("Briraria:BaseLogsDirPath", "");
            var pth = Path.Combine(logsDir, "stacks.log");

            // Each pass writes the whole set again from the start of the file.
            using (var fs = System.IO.File.Open(pth, System.IO.FileMode.OpenOrCreate))
            {
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    foreach (var p in keyValuePairs)
                    {
                        sw.WriteLine();

                        sw.Write("--");
                        sw.WriteLine(p.Value);

                        WriteStack(p.Key, sw);

                        sw.Write("--");
                        sw.Write(p.Value);
                        sw.WriteLine("--");
                    }
                    sw.Flush();

                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Stops at the first empty line. Three System frames followed by an app frame come out as
        /// the first System line, then "..." with one dot per System frame, then the app frame.
        /// </summary>
        static void WriteStack(string stack, StreamWriter sw)
        {
            using (StringReader sr = new StringReader(stack))
            {
                bool skip = false;
                while (true)
                {
                    var str = sr.ReadLine();
                    if (string.IsNullOrEmpty(str))
                        break;
                    if (str.StartsWith("   at System.")
                        || str.StartsWith("   at Microsoft."))
                    {
                        if (!skip)
                        {
                            sw.WriteLine(str);
                        }
                        sw.Write(".");
                        skip = true;
                    }
                    else
                    {
                        if (skip)
                        {
                            skip = false;
                            sw.WriteLine();
                        }
                        sw.WriteLine(str);
                    }
                }

                if (skip)
                {
                    sw.WriteLine();
                }
            }
        }
    }
}
