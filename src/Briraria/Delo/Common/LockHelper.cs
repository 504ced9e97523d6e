/*
 * Acquires and releases per-object locks through the check_in_web and check_out_web database
 * commands, using a LockRecord to describe the object, the owning user and the session. Lock sends
 * the session, kind and object id and reads the outcome from the ares output argument. UnLock
 * sends the same three values, and its result is not inspected.
 */
using System;

namespace Briraria.Delo.Common
{
    public class LockRecord
    {
        public long ObjectId { get; set; }
        public string ObjectKind { get; set; }
        public long ISN_USER { get; set; }
        public string SID { get; set; }
    }
	public class LockHelper
	{
        public static bool Lock(string objectKind, long objectId, long isn_user, string sid, out LockRecord locker)
        {
            LockRecord mylock = new LockRecord()
            {
                ObjectKind = objectKind,
                ObjectId = objectId,
                ISN_USER = isn_user,
                SID = sid,
            };
            return Lock(mylock, out locker);

        }

        /// <summary>
        /// Returns true only when ares is 1, and then hands back the caller's own record as locker.
        /// When ares is -1, locker is a new record for the same object that holds the user id
        /// returned in auisn and no SID, so callers can report who holds the lock. Any other value
        /// yields false with a null locker. The ISN_USER of mylock is not sent; auisn goes in as 0.
        /// </summary>
        public static bool Lock(LockRecord mylock, out LockRecord locker)
        	{
            CmdArguments args = new CmdArguments(new object[]
            {
                "asid", mylock.SID, "akind", mylock.ObjectKind, "aisn", mylock.ObjectId, "auisn", 0, "ares", 0
            });
            WorkContext.Current.Head.Execute("check_in_web", args);
            
            bool result = false;
            switch (Convert.ToInt64(args["ares"]))
            {
                case -1:// отказано
                    locker = new LockRecord()
                    {
                        ObjectKind = mylock.ObjectKind,
                        ObjectId = mylock.ObjectId,
                        ISN_USER = Convert.ToInt64(args["auisn"]),
                        SID = null
                    };
                    result = false;
                    break;
                case 1:// уже есть
                    locker = mylock;
                    result = true;
                    break;
                default:// нет
                    result = false;
                    locker = null;
                    break;
            }
            return result;
        }
        public static void UnLock(LockRecord locker)
        	{
            CmdArguments args = new CmdArguments(new object[]
            {
                "asid", locker.SID, "akind", locker.ObjectKind, "aisn", locker.ObjectId, "auisn", 0, "ares", 0
            });
            WorkContext.Current.Head.Execute("check_out_web", args);
            int res = Convert.ToInt32(args["ares"]);
        }
        /// <summary>
        /// ISN_USER stays 0 here, which does not matter because UnLock sends only SID, kind and id.
        /// </summary>
        public static void UnLock(string objectKind, long objectId, string sid)
        {
            LockRecord mylock = new LockRecord()
            {
                ObjectKind = objectKind,
                ObjectId = objectId,
                SID = sid
            };        
            UnLock(mylock);
        }

    }
}
