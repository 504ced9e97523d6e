/*
 * Takes one StringBuilder from a pool shared by all instances when constructed and hands it back
 * on Dispose; after that, SB throws ObjectDisposedException.
 */
using Microsoft.Extensions.ObjectPool;
using System;
using System.Text;

namespace Briraria.Delo
{
    /// <summary>
    /// Реюзабельный StringBuilder. Обязателен к диспозе.
    /// </summary>
    public class PooledStringBuilder : IDisposable
    {
        private static ObjectPool<StringBuilder> _stringBuilderPool = new DefaultObjectPoolProvider().CreateStringBuilderPool();

        private StringBuilder _SB = _stringBuilderPool.Get();
        public StringBuilder SB
        {
            get
            {
                ObjectDisposedException.ThrowIf(_SB == null, typeof(PooledStringBuilder));
                return _SB;
            }
        }
        public void Dispose()
        {
            if (_SB != null)
            {
                _stringBuilderPool.Return(_SB);
                // Clearing the field makes a second Dispose do nothing and stops the returned
                // builder from being reached through SB.
                _SB = null;
            }
        }
    }
}
