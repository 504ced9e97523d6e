/*
 * Keeps one lazily built, periodically rebuilt instance of T for each closed type. The first read
 * of Current builds it through Mount, and a timer set by RefreshInterval calls Mount again. Each
 * build creates a fresh T, lets Fill take what it needs from the previous instance, and swaps the
 * new one in atomically, so readers keep the old instance until the new one is complete.
 */
using System;
using System.Threading;
using Briraria.Delo.App;
using Briraria.Delo.Diagnostics;
using System.Data.Common;using System.Threading.Tasks;
namespace Briraria.Delo.Common
{
	public abstract class OneForAll<T> where T : OneForAll<T>, new()
	{

		private static volatile T _current;
		public static T Current
		{
			get
			{
				if (_current != null)
					return _current;
				Mount();
				return _current;
			}
            // Only null is stored, which drops the instance so that the next read rebuilds it; any
            // other value is ignored.
            set
            {
                if (value == null)
                    Interlocked.Exchange(ref _current, value);
            }
		}

		private static int _inRefresh = 0;

		private static void Mount()
		{
			// One thread builds; others wait only while no instance exists yet, otherwise they
			// keep the old one. If the build fails and leaves none, a waiting thread builds itself.
			int r = Interlocked.CompareExchange(ref _inRefresh, 1, 0);
			if (r == 1)
			{
				while(_current == null && Volatile.Read(ref _inRefresh) == 1)
					Task.Delay(1).GetAwaiter().GetResult();
				if (_current == null)
					Mount();
				return;
			}
			try
			{
				var next = new T();
				next.Fill(_current);
				Interlocked.Exchange(ref _current, next);
			}
			catch (Exception ex)
			{
				// The exception reaches the caller of Current while _current keeps the previous
				// instance. The flag is cleared in finally, so the next read tries the build
				// again.
				AppTrace.Err("Ошибка заполнения {0}:{1} ", typeof(T), ex);
				throw;
			}
			finally
			{
				Interlocked.Exchange(ref _inRefresh, 0);
			}
		}
		/// <summary>
		/// The timer is created once and rescheduled on every call. A period of -1 means no repeat,
		/// so the defaults rebuild once right away, while RefreshInterval(0, 60000) rebuilds now
		/// and then every minute.
		/// </summary>
		public static void RefreshInterval(int dueTime = 0, int period = -1)
		{
			_timer ??= new Timer(TimerTask);
			_timer.Change(dueTime, period);
		}
		public static void Stop()
		{
            if (_timer != null)
                _timer.Dispose();
			_timer = null;
		}

  

		private static Timer _timer;
		public abstract void Fill(T prev);

		/// <summary>
		/// Runs on a timer thread, so failures are logged instead of rethrown, and the work context
		/// opened for the build is dropped afterwards.
		/// </summary>
		private static void TimerTask(object timerState)
		{
			using (DeloTraceContext.Enter(null, typeof(T).ToString()))
			{
				try
				{
					Facade.Open(string.Empty);
					Mount();
				}
				catch (Exception ex)
				{
                    AppTrace.Err("Во время чтения EventFeed возникла ошибка:\r\n{0}", ex);
				}
				finally
				{
					WorkContext.DropCurrent();
				}

			}
		}

        protected string DBMS()
		{
            return ((Head)WorkContext.Current.Head).Alias.DbId();
		}

        /// <summary>
        /// Returns the first column of the first row, or null when there are no rows or the value
        /// is DBNull.
        /// </summary>
        protected internal object Fetch(string cmdText)
		{
			object result = null;
            ((Head)WorkContext.Current.Head).
                Fill("dynamic", new Briraria.Delo.DB.CmdDesc(cmdText, Briraria.Delo.DB.CmdType.Text),
                       (DbDataReader reader, string[] resultNames) =>
			{
				if (reader.Read())
				{
					result = reader.GetValue(0);
				}
			}, new CmdArguments(Array.Empty<object>()));

			return result == DBNull.Value ? null : result;
		}
	}
}
