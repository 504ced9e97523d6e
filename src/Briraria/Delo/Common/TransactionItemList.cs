/*
 * Holds the items of one transaction together with their request context, sequence map, original
 * entities and a memo of yes/no answers keyed by string.
 */
namespace Briraria.Delo.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;


    public class TransactionItemList : List<ITransactionItem>
    {
        private class TransactionItemComparer : IComparer<ITransactionItem>
        {
            public int Compare(ITransactionItem x, ITransactionItem y)
            {
                return x.OrderKey.CompareTo(y.OrderKey);
            }
        }
        public RequestContextBase Context { get; set; }
        public SequenceMap SequenceMap { get; set; }
        List<EntityBase> _originals = new List<EntityBase>();
        public List<EntityBase> Originals => _originals;
        Dictionary<object, bool> _Answer = new Dictionary<object, bool>();

        /// <summary>
        /// Orders the items by ascending OrderKey. List.Sort is not stable, so items with equal
        /// keys may change places.
        /// </summary>
        public void Sort()
        {
            this.Sort(new TransactionItemComparer());
        }
        /// <summary>
        /// Returns the stored value, so a caller can record an answer and return it in one
        /// expression.
        /// </summary>
        internal bool RegisterAnswer(string key, bool value)
        {
            _Answer[key] = value;
            return value;
        }
        internal bool Known(string key, out bool result)
        {
            return _Answer.TryGetValue(key, out result);
        }
        /// <summary>
        /// Looks first for an entity item that matches the reference. Only on a miss does it ask
        /// SequenceMap for a fixed reference and search again, so SequenceMap must be set whenever
        /// the first search can fail. Returns null when neither search matches.
        /// </summary>
        public T GetEntity<T>(EntityBaseRef refa) where T : EntityBase
        {
            var items = this.OfType<IEntityTRIT>().Select(t => t.Entity).OfType<T>();
            var r = items.FirstOrDefault(e => refa.SameAs(e));
            if (r == null)
            {
                EntityBaseRef fixedRef;
                if (SequenceMap.TryGetFixedRef(refa, out fixedRef))
                {
                    r = items.FirstOrDefault(e => fixedRef.SameAs(e));
                }
            }
            return r;
        }
    }
}
