namespace Briraria.Delo.Common
{
    /// <summary>
    /// Holds the current TransactionItemList, one instance per work context.
    /// </summary>
    public class TILContext
    {
        private TransactionItemList ei;

        public TransactionItemList TIL
        {
            get { return ei; }
            set { ei = value; }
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
