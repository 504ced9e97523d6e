using System;
using Microsoft.Extensions.ObjectPool;

namespace Briraria.Delo.ContentStorage
{
    /// <summary>
    /// Общий пул буферов для передачи содержимого файлов. Аренда обязательна к диспозе.
    /// </summary>
    public static class ContentStorageBufferPool
    {
        /// <summary>
        /// A multiple of the 8 KB page size.
        /// </summary>
        public const int BufferSize = 1024 * 64;

        private static ObjectPool<byte[]> _pool = new DefaultObjectPoolProvider().Create(new BufferPolicy());

        public static Lease Get()
        {
            return new Lease(_pool.Get());
        }

        /// <summary>
        /// Holds one pooled buffer; Dispose returns it to the pool and can be called more than once.
        /// </summary>
        public sealed class Lease : IDisposable
        {
            private byte[] _bytes;

            internal Lease(byte[] bytes)
            {
                _bytes = bytes;
            }

            public byte[] Bytes
            {
                get
                {
                    ObjectDisposedException.ThrowIf(_bytes == null, typeof(Lease));
                    return _bytes;
                }
            }

            public void Dispose()
            {
                if (_bytes != null)
                {
                    _pool.Return(_bytes);
                    _bytes = null;
                }
            }
        }

        private class BufferPolicy : PooledObjectPolicy<byte[]>
        {
            public override byte[] Create()
            {
                return new byte[BufferSize];
            }

            public override bool Return(byte[] obj)
            {
                return true;
            }
        }
    }
}
