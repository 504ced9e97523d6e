/*
 * Holds a TransactionItemList for the current work context; Current returns the instance
 * WorkContext.Current keeps for this type.
 */
namespace Briraria.Delo.Common
{
    public class TILContext
    {
        private TransactionItemList _til;

        public TransactionItemList TIL
        {
            get { return _til; }
            set { _til = value; }
        }

        public static TILContext Current
        {
            get
            {
                return WorkContext.Current.Get<TILContext>();
            }
        }
    }
}
