/*
 * Base transaction item that does nothing on its own: the save hooks are empty, OrderKey is empty,
 * AfterCommit is null, and subclasses override what they need. SameAs matches rules of the same
 * runtime type that target the same object.
 */
using System;

namespace Briraria.Delo.Common
{
    [Serializable]
    public class SaveRule : ITransactionItem
    {
        public EntityBaseRef ObjectRef
        {
            get;
            set;
        }

        protected internal TransactionItemList TIL { get; set; }

        /// <summary>
        /// TIL must be set before Context is read, or this throws.
        /// </summary>
        protected RequestContextBase Context => TIL.Context;

        public override string ToString()
        {
            return $"{{Type={GetType().FullName}}}{{ObjectRef={ObjectRef}}}";
        }

        public virtual string OrderKey
        {
            get
            {
                return string.Empty;
            }
        }

        public virtual void BeforeSave()
        {
        }

        public virtual void Save()
        {
        }

        public virtual void AfterSave()
        {
        }

        public virtual EventHandler AfterCommit
        {
            get
            {
                return null;
            }
        }

        protected internal virtual bool SameAs(SaveRule rule)
        {
            // Rules of different runtime types never match, even for the same object.
            if (GetType() != rule.GetType())
            {
                return false;
            }
            if (ObjectRef == null)
            {
                return rule.ObjectRef == null;
            }
            // A rule with no ObjectRef matches any reference here, so a.SameAs(b) can be true
            // while b.SameAs(a) is false.
            return rule.ObjectRef == null || rule.ObjectRef.SameAs(ObjectRef);
        }
    }
}
