using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Delo.Diagnostics;

namespace Briraria.Delo.Common
{
    /// <summary>
    /// Key for a registered abort action; compared by reference, so each registration needs its own
    /// instance.
    /// </summary>
    internal class CheckCancelled
    {
        public CheckCancelled(Func<bool> isCancelled)
        {
            IsCancelled = isCancelled;
        }

        internal Func<bool> IsCancelled { get; private set; }
    }

    public static class WorkContextAborter
    {
        private static ConcurrentDictionary<CheckCancelled, Action> _Registred = new ConcurrentDictionary<CheckCancelled, Action>();
        private static CancellationTokenSource _Stoper;

        /// <summary>
        /// A null action unregisters; otherwise registration is ignored while the watcher is not
        /// running.
        /// </summary>
        internal static void Register(CheckCancelled checkCancelled, Action action)
        {
            if (action == null)
            {
                // Снимаем регистрацию
                _Registred.TryRemove(checkCancelled, out var _);
                return;
            }

            if (_Stoper != null)
            {
                // Регистрируем без проверки - повторная регистрация с тем же ключом пусть перезаписывает
                _Registred.AddOrUpdate(checkCancelled, action, (key, oldValue) => action);
            }
        }

        /// <summary>
        /// Отмена задач для отменившихся WorkContext
        /// </summary>
        private static void AbortCanceled()
        {
            foreach (var kv in _Registred)
            {
                // Enumerating a ConcurrentDictionary while others add or remove entries does not
                // throw.
                if (!kv.Key.IsCancelled())
                {
                    continue;
                }
                // TryRemove before invoking means that if Stop and the loop race, only the one
                // that wins the removal runs the action.
                if (!_Registred.TryRemove(kv.Key, out var abortTask))
                {
                    continue;
                }
                if (abortTask != null)
                {
                    DoCancel(abortTask);
                }
            }
        }

        private static void DoCancel(Action act)
        {
            AppTrace.Err("Прерывание команды из-за отсоединения клиента");
            // A failing action is only logged, so the watcher goes on with the others.
            try
            {
                act();
            }
            catch (Exception ex)
            {
                AppTrace.Err("Ошибка прерывания команды: {0}", ex);
            }
        }

        /// <summary>
        /// Основной поток - проверка, что можно прервать
        /// </summary>
        private static async Task<int> Cicle(CancellationToken token)
        {
            // The loop ends when Stop cancels the source it was started with; the token passed to
            // Task.Run only stops a task that has not yet begun.
            while (!token.IsCancellationRequested)
            {
                using (DeloTraceContext.Enter(null, "WorkContextAborter"))
                {
                    AbortCanceled();
                }

                // Disconnects are noticed about 100 ms late at most, plus the time of one pass.
                await Task.Delay(millisecondsDelay: 100);
            }

            return 0;
        }

        public static void Stop(bool abort = true)
        {
            if (_Stoper != null)
            {
                _Stoper.Cancel();
                _Stoper.Dispose();
                _Stoper = null;
            }
            // A final pass so requests already cancelled still get their actions run after the
            // watcher stops.
            if (abort) AbortCanceled();
        }

        /// <summary>
        /// Организуем поток, считывать информацию из контекста и проверять, что там не стоит отмена. В этом случае
        /// задача удаляется из списка WorkContext и буду выполнена в качестве отмены выполнения действия.
        /// </summary>
        public static void Start()
        {
            // Restarting stops any previous watcher first, so only one loop runs for a given
            // source.
            Stop();
            _Stoper = new CancellationTokenSource();
            var token = _Stoper.Token;
            _ = Task.Run(() => Cicle(token), token);
        }
    }
}
