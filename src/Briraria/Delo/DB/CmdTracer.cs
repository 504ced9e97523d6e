/*
 * Tracks one database command from creation through execution and fetching to success or failure,
 * timing it against a shared stopwatch and logging it at information, warning or error level.
 * Create captures the caller's execution context, BeginExecute registers the tracer with
 * CmdStartMonitor and Finish unregisters it before tracing. TraceCmd is also called with
 * fromWatcher set for a command still running, and that report is logged under the captured
 * context when one exists.
 */
using Briraria.Delo.Common;
using Briraria.Delo.DB;
using Briraria.Delo.Trace;
using Briraria.Delo.Utils;
using Briraria.Platform.Logging;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Briraria.Delo.DB {
	internal class CmdTracer
	{
		private bool writeDetail = true;
		private readonly DateTime startAt = DateTime.Now;
		/// <summary>
		/// One shared monotonic clock; ticks are TimeSpan ticks of its elapsed time, as TimeSpan.FromTicks reads them.
		/// </summary>
		private static readonly Stopwatch _clock = Stopwatch.StartNew();
		/// <summary>
		/// Both marks start at construction, so without StartFetch the fetch time equals the total
		/// time.
		/// </summary>
		private long startTicks = NowTicks;
		private long fetchTicks = NowTicks;

		public static long NowTicks => _clock.Elapsed.Ticks;

		// скорее всего может быть null.
		public object Result { get; internal set; }
		
		internal string CmdId;
		internal string DB;
		private bool finished;
		private bool inTx;
		private IDictionary<string, object> NamedArguments;
		internal Cmd Cmd;
		private ExecutionContext _context;

		internal void BeginExecute(Cmd cmd, bool inTx)
		{
			this.Cmd = cmd;
			this.inTx = inTx;

			// подпишемся в мониторе зависших команд, чтобы раньше знать когда что-то пошло не так
			CmdStartMonitor.Current.Reg(this);
		}

		internal void StartFetch()
		{
			fetchTicks = NowTicks;
		}

		// нормальное завершение. расходимся по тихому
		internal void Finish()
		{
			finished = true;
			// перестанем следить за командой. пусть уходит спать спокойно
			CmdStartMonitor.Current.UnReg(this);

			TraceCmd(fromWatcher: false);
		}

		// ошибка
		internal void Error(Exception ex)
		{
			finished = true;
			double spentTime = Math.Round(TimeSpan.FromTicks(NowTicks - startTicks).TotalSeconds, 2);
			DBTrace.Err("CmdID = '{CmdId}'.{db}. от={Start:HH:mm:ss.fff}. Секунды = {Sec}. {info}. Error={Err}",
				TraceCmdID, DB, startAt, spentTime, this, ex);
		}

		public void TraceCmd(bool fromWatcher)
		{
			// A watcher call for a command that already finished logs nothing.
			if (fromWatcher && finished) return;
			double spentTime = Math.Round(TimeSpan.FromTicks(NowTicks - startTicks).TotalSeconds, 2);
			// Watcher calls always warn; normal completion warns only when the time exceeds the
			// DBTrace.NeedWarn threshold, otherwise it logs at information level.
			if (fromWatcher || DBTrace.NeedWarn(CmdId, spentTime))
			{
				object stack = null;
				if (!fromWatcher)
				{
					// When called from Finish, skipping two frames drops this method and Finish,
					// leaving the caller's stack.
					stack = new StackSer(new StackTrace(2, fNeedFileInfo: true));
				}
				else
				{
					// A running command has no final time, so -1 marks the watcher report.
					spentTime = -1;
				}

				// logger для трасировки нужно создавать в логическом контексте таймера монитора, а не в наследованном!
				if (fromWatcher && _context != null)
				{
					ExecutionContext.Run(_context, a => ((Action)a)(), new Action(()=>
						DBTrace.Warn("CmdID = '{CmdId}'.{db}. от={Start:HH:mm:ss.fff}. Секунды = {Sec}. {info}. Стек={Stack}", 
						TraceCmdID, DB, startAt, spentTime, this, stack)));
				}
				else
					DBTrace.Warn("CmdID = '{CmdId}'.{db}. от={Start:HH:mm:ss.fff}. Секунды = {Sec}. {info}. Стек={Stack}",
						TraceCmdID, DB, startAt, spentTime, this, stack);
			}
			else
			{
				if (!fromWatcher)
					DBTrace.Info("CmdID = '{CmdId}'.{db}. от={Start:HH:mm:ss.fff}. Секунды = {Sec}. {info}.",
						TraceCmdID, DB, startAt, spentTime, this);
			}

		}

		/// <summary>
		/// Combines the dictionary id with the requested id: an empty dictionary id and "Abc" give
		/// "#Abc", ids equal ignoring case give the dictionary id, and "Real" with "Abc" gives
		/// "Real#Abc".
		/// </summary>
		private string TraceCmdID => (Cmd?.Desc?.CmdID ?? "") switch {
			"" => "#" + CmdId,
			{ } realCmdID when realCmdID.Equals(CmdId, StringComparison.OrdinalIgnoreCase) => realCmdID,
			{ } realCmdID => realCmdID + "#" + CmdId,
		};

		public override string ToString()
		{
			try
			{
				using (var pooled_sb = new PooledStringBuilder())
				{
					double spentTime = Math.Round(TimeSpan.FromTicks(NowTicks - startTicks).TotalSeconds, 2);
					double spentTimeFetch = Math.Round(TimeSpan.FromTicks(NowTicks - fetchTicks).TotalSeconds, 2);
					// Execution time is total minus fetch: 3.5 s in total with 1.2 s since
					// StartFetch prints "(2.3;1.2). ".
					double spentTimeExecute = Math.Round(spentTime - spentTimeFetch, 2);
					pooled_sb.SB.Append("(");
					pooled_sb.SB.Append(spentTimeExecute);
					pooled_sb.SB.Append(";");
					pooled_sb.SB.Append(spentTimeFetch);
					pooled_sb.SB.Append("). ");
					if (inTx) pooled_sb.SB.Append("+tx");
					// SQL text (only for commands outside the dictionary), arguments and search
					// arguments are written only on the first call, because the flag is cleared
					// afterwards.
					if (writeDetail)
					{
						if (String.IsNullOrEmpty(Cmd.Desc.CmdID))
						{
							pooled_sb.SB.Append("SQL=");
							pooled_sb.SB.Append(Cmd.Desc.CmdText);
						}
						Cmd.TraceArgs(pooled_sb.SB);
						if (NamedArguments is SearchArguments)
						{
							pooled_sb.SB.AppendLine();
							((SearchArguments)NamedArguments).Trace(pooled_sb.SB);
						}
						writeDetail = false;
					}
					return pooled_sb.SB.ToString();
				}
			}
			catch (Exception ex)
			{
				// Any failure while formatting is logged and the text "error" is returned instead,
				// so tracing itself does not throw.
				AppTrace.Err("{Err}", ex);
			}
			return "error";
		}

		internal static CmdTracer Create(string cmdId, IDictionary<string, object> namedArguments, string db)
		{
			return new CmdTracer()
			{
				NamedArguments = namedArguments,
				CmdId = cmdId,
				DB = db,
				_context = ExecutionContext.Capture()
			};
		}
	}
}
