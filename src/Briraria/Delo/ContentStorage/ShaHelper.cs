/*
 * Derives content names from a SHA-1 digest: 40 uppercase hex characters followed by the extension
 * of a given file name. The work runs on a task started by Task.Factory.StartNew, hashing either a
 * stream the caller passes in or a file opened read-only.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Briraria.Delo.ContentStorage
{
    public static class ShaHelper
    {
        const int bufferSize = 1024 * 4;
        /// <summary>
        /// Convert a byte array to hex string
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string ToHexString(byte[] data) {
            // BitConverter yields "0A-FF"; removing the dashes gives "0AFF".
            return BitConverter.ToString(data).Replace("-", string.Empty); //remove the dash from the string
        }

        public static string ComputeHashName(Stream inputStream) 
        {            
            // Hashes from the stream's current position to its end.
            using (SHA1Managed shaM = new SHA1Managed())
            {
              return ToHexString(shaM.ComputeHash(inputStream));
            }
        }

        /// <summary>
        /// Compute SHA name for the file
        /// </summary>
        /// <returns></returns>
        public static Task<string> ShaName(string inpFileName, Stream stm) {
            // The caller keeps ownership of stm and must not use it until the task completes. For
            // "report.pdf" the result is the 40-character hash followed by ".pdf".
            return Task.Factory.StartNew(() => {
                try {
                    // extension без точки
                    return (ComputeHashName(stm)) + Path.GetExtension(inpFileName);
                }
                catch (Exception x){
                    throw x;
                }
            });
        }

        public static Task<string> ShaName(string inpFileName) {
            return Task.Factory.StartNew(() => {
                try {
                    // Opened with a 4,096-byte buffer and FileShare.Read, and closed before the
                    // task returns.
                    using (var fsSrc = new FileStream(inpFileName, FileMode.Open, FileAccess.Read, FileShare.Read,
                                        bufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous))
                    {
                        // extension без точки
                        return (ComputeHashName(fsSrc)) + Path.GetExtension(inpFileName);
                    }
                }
                catch (Exception x)
                {
                    throw x;
                }
            });
        }
    }
}
