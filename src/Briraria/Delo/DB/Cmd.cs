/*
 * Wraps one ADO.NET DbCommand built from a CmdDesc. The constructor creates the provider
 * parameters, and callers fill values through the name indexer. Each Execute method first runs
 * PrepareCommand, which substitutes Inc text, appends the Sort clause and copies the remaining
 * values into the parameters. Provider differences go through the ProviderSpecific created for the
 * connection, whose CleanupExecute runs after every execution attempt. When the work context
 * carries a request-abort token, cancelling it calls DbCommand.Cancel, and Dispose undoes that
 * hookup.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Briraria.Delo.App;
using Briraria.Delo.Common;

namespace Briraria.Delo.DB
{
    class Cmd : IDisposable
    {
        /// <summary>
        /// Timeout in seconds given to every new command, read from the Briraria:CommandTimeout
        /// setting with 600 passed as its default value. SetTimeout can override it for a single
        /// instance.
        /// </summary>
        public static CfgValue<int> _commandTimeout = new ("Briraria:CommandTimeout", defaultValue:600);

        private DbCommand _command;
        private CmdDesc _desc;
        /// <summary>
        /// Holds one slot per entry of _desc.ParamDescList, at the same index, including Inc and
        /// Sort entries that have no DbParameter. The indexer writes here, and PrepareCommand and
        /// TakeOutParams read by index.
        /// </summary>
        private object[] _paramValues;
        private ProviderSpecific _specific;
        private System.Threading.CancellationTokenRegistration _cancelReg;
        /// <summary>
        /// Set only when a real abort token was present, so Dispose can tell whether a
        /// WorkContextAborter registration was made.
        /// </summary>
        private CheckCancelled _abortCheck;

        void Cancel() => _command.Cancel();

        public Cmd(DbConnection connection, CmdDesc desc, string cmdId = "", string connectionStringName = "")
        {
            _command = connection.CreateCommand();
            _command.CommandTimeout = _commandTimeout.GetValue();
            // CancellationToken.None can never be cancelled, so no hookup is made for it and
            // _cancelReg stays default.
            var token = WorkContext.Current.RequestAborted;
            if (token != System.Threading.CancellationToken.None)
            {
                _cancelReg = token.Register(Cancel);
                _abortCheck = new CheckCancelled(() => token.IsCancellationRequested);
                // The same Cancel action is also passed to WorkContextAborter, together with a
                // check that reports whether the token was cancelled.
                WorkContextAborter.Register(_abortCheck, Cancel);
            }
            _desc = desc;
            _paramValues = new object[_desc.ParamDescList.Count];
            _specific = ProviderSpecific.Create(connection);

            _command.CommandType = CmdTypeToCommandType(_desc.CmdType);
            _specific.SetCommandAttributes(_command);

            foreach (ParamDesc paramDesc in _desc.ParamDescList)
            {
                // Inc and Sort entries only change the SQL text in PrepareCommand, so they get no
                // DbParameter. For this reason PrepareCommand finds parameters by name rather than
                // by index.
                if (paramDesc.ParamType != ParamType.Inc && paramDesc.ParamType != ParamType.Sort)
                {
                    DbParameter par = _command.CreateParameter();
                    par.ParameterName = paramDesc.Name;
                    _specific.SetParamDataType(par, paramDesc.DataType);

                    par.Direction = ParamTypeToParameterDirection(paramDesc.ParamType);
                    par.SourceColumn = paramDesc.Name;
                    par.SourceVersion = paramDesc.SourceVersion;
                    // A size of 0 leaves the provider's default size. ReadCmdParam stores 0 for a
                    // missing or non-numeric size attribute.
                    if (paramDesc.Size > 0)
                    {
                        par.Size = paramDesc.Size;
                    }
                    _command.Parameters.Add(par);
                }
            }
            _specific.CommandCreated(_command, _desc);
        }

        public CmdDesc Desc => _desc;

        public object this[string paramName]
        {
            // Reads by the name's position in ParamDescList, so Inc and Sort values can be read
            // back too. Out values appear here only after TakeOutParams has run.
            get { return _paramValues[_desc.ParamDescList.IndexOf(paramName)]; }
            set
            {
                ParamDesc paramDesc = _desc.ParamDescList[paramName];
                int index = _desc.ParamDescList.IndexOf(paramDesc);
                // PrepareCommand casts a Sort value to int to pick the sort expression, so any
                // other type is rejected here first.
                if (paramDesc.ParamType == ParamType.Sort && !(value is int))
                {
                    throw DBTrace.Err("Invalid value type '{0}' for Sort Param. Should be int.", value.GetType().FullName);
                }
                _paramValues[index] = value;
            }
        }

        public DbDataReader ExecuteReader(DbTransaction tx)
        {
            try
            {
                // Preparation sits inside the outer try so that CleanupExecute still runs when
                // parameter setup or text building throws.
                PrepareCommand(tx);
                try
                {
                    return _specific.ExecuteReader(_command, _desc);
                }
                catch (Exception ex)
                {
                    // The failure is logged with the final SQL text, and the provider may then add
                    // details. If the common exception info marks it as a Delo logic error, it is
                    // replaced by a LogicTrace error that carries only the user message; otherwise
                    // the original is rethrown with its stack.
                    DBTrace.Err("При выполнении SQL: {0}\r\nВозникла ошибка: {1}", _command.CommandText, ex);
                    _specific.EnrichException(ex);
                    DBExceptionInfo exInfo = DBExceptionInfo.GetCommonDbException(ex);
                    if (exInfo != null && exInfo.IsDeloLogic)
                    {
                        throw LogicTrace.Err(exInfo.UserMessage);
                    }
                    throw;
                }
            }
            finally
            {
                _specific.CleanupExecute();
            }
        }

        /// <summary>
        /// Uses the same prepare, execute, error translation and cleanup steps as ExecuteReader,
        /// and like it does not copy Out values back into the slots.
        /// </summary>
        public object ExecuteScalar(DbTransaction tx)
        {
            try
            {
                PrepareCommand(tx);
                try
                {
                    var result = _specific.ExecuteScalar(_command, _desc);
                    DBTrace.Verbose("Команда вернула значение: '{0}'.", result ?? "<null>");
                    return result;
                }
                catch (Exception ex)
                {
                    DBTrace.Err("При выполнении SQL: {0}\r\nВозникла ошибка: {1}", _command.CommandText, ex);
                    _specific.EnrichException(ex);
                    DBExceptionInfo exInfo = DBExceptionInfo.GetCommonDbException(ex);
                    if (exInfo != null && exInfo.IsDeloLogic)
                    {
                        throw LogicTrace.Err(exInfo.UserMessage);
                    }
                    throw;
                }
            }
            finally
            {
                _specific.CleanupExecute();
            }
        }

        /// <summary>
        /// This is the only execute method that calls TakeOutParams, and it does so only after
        /// success, so Out values become readable through the indexer once the row count is known.
        /// </summary>
        public int ExecuteNonQuery(DbTransaction tx)
        {
            try
            {
                PrepareCommand(tx);
                int result;
                try
                {
                    result = _specific.ExecuteNonQuery(_command, _desc);
                    DBTrace.Verbose("Команда затронула {0} строк.", result);
                }
                catch (Exception ex)
                {
                    DBTrace.Err("При выполнении SQL: {0}\r\nВозникла ошибка: {1}",_command.CommandText, ex);
                    _specific.EnrichException(ex);
                    DBExceptionInfo exInfo = DBExceptionInfo.GetCommonDbException(ex);
                    if (exInfo != null && exInfo.IsDeloLogic)
                    {
                        throw LogicTrace.Err(exInfo.UserMessage);
                    }
                    throw;
                }
                TakeOutParams();
                return result;
            }
            finally
            {
                _specific.CleanupExecute();
            }
        }

        /// <summary>
        /// Copies the provider's value of each Out parameter into the matching _paramValues slot,
        /// then calls ResultFetched on the provider.
        /// </summary>
        internal void TakeOutParams()
        {
            for (int i = 0; i < _paramValues.Length; i++)
            {
                ParamDesc paramDesc = _desc.ParamDescList[i];
                if (paramDesc.ParamType == ParamType.Out)
                {
                    _paramValues[i] = _specific.GetParameterValue(_command, paramDesc);
                }
            }
            _specific.ResultFetched();
        }

        /// <summary>
        /// Replaces the timeout taken from _commandTimeout for this command alone.
        /// </summary>
        internal void SetTimeout(int value)
        {
            if (_command != null)
            {
                _command.CommandTimeout = value;
            }
        }

        private ParameterDirection ParamTypeToParameterDirection(ParamType paramType)
        {
            switch (paramType)
            {
                case ParamType.In: return ParameterDirection.Input;
                case ParamType.Context: return ParameterDirection.Input;
                // Out maps to InputOutput, so any value set for an Out parameter is also sent to
                // the database.
                case ParamType.Out: return ParameterDirection.InputOutput;
                // Inc and Sort never reach this switch because the constructor skips them; any
                // other type throws.
                default: throw DBTrace.Err("Invalid paramType '{0}'", paramType);
            }
        }

        private CommandType CmdTypeToCommandType(CmdType cmdType)
        {
            switch (cmdType)
            {
                case CmdType.Text: return CommandType.Text;
                case CmdType.Proc: return CommandType.StoredProcedure;
                // Clr, which ReadXml can produce, has no case here and throws.
                default: throw DBTrace.Err("Invalid cmdType '{0}'", cmdType);
            }
        }

        /// <summary>
        /// Rebuilds the text from _desc.CmdText on every call, so repeated executions with new Inc
        /// or Sort values never carry over earlier substitutions.
        /// </summary>
        private void PrepareCommand(DbTransaction tx)
        {
            string cmdText = _desc.CmdText;
            StringBuilder cmdTextBuilder = null;
            for (int i = 0; i < _paramValues.Length; i++)
            {
                ParamDesc paramDesc = _desc.ParamDescList[i];
                if (paramDesc.ParamType == ParamType.Inc)
                {
                    string incString = _specific.GetIncString(_paramValues[i]);
                    // The builder is created at the first Inc, or Sort with a nonzero value, so a
                    // command without them keeps the original string.
                    cmdTextBuilder = cmdTextBuilder ?? new StringBuilder(cmdText);
                    cmdTextBuilder.Replace("{" + paramDesc.Name + "}", incString);
                }
                else if (paramDesc.ParamType == ParamType.Sort)
                {
                    // A Sort slot must hold an int before execution. A value n picks
                    // SortExprList[|n| - 1], so 3 takes the third expression, and 0 adds no order
                    // by clause.
                    int sortNo = (int)_paramValues[i];
                    if (sortNo != 0)
                    {
                        cmdTextBuilder = cmdTextBuilder ?? new StringBuilder(cmdText);
                        cmdTextBuilder.Append(" order by ");

                        string sortExpr = _desc.SortExprList[Math.Abs(sortNo) - 1];
                        if (sortNo < 0)
                        {
                            // A negative value reverses the expression. For example, -2 with 'name
                            // ASC, date DESC' at index 1 gives 'name ASC, date xxx', then 'name
                            // DESC, date xxx', then 'name DESC, date ASC'. The temporary xxx stops
                            // the first swap from being undone. Only directions written with a
                            // leading space are swapped.
                            sortExpr = sortExpr.Replace(" DESC", " xxx")
                                               .Replace(" ASC", " DESC")
                                               .Replace(" xxx", " ASC");
                        }
                        cmdTextBuilder.Append(sortExpr);
                    }
                }
                else
                {
                    // Every other parameter type goes through the provider to the DbParameter of
                    // the same name.
                    _specific.SetParamValue(_command.Parameters[paramDesc.Name], _paramValues[i]);
                }
            }
            if (cmdTextBuilder != null)
            {
                cmdText = cmdTextBuilder.ToString();
            }
            if (_command.CommandText == null || _command.CommandText != cmdText)
            {
                _command.CommandText = cmdText;
            }
            // The transaction is set on every call, so passing null detaches one used by an
            // earlier execution.
            _command.Transaction = tx;
            _specific.CommandPrepared(_command, _desc);
        }

        public void Dispose()
        {
            // Unregistering a default registration, when no token was hooked, has no effect. The
            // abort check is then passed to WorkContextAborter again with a null action in place
            // of Cancel.
            _cancelReg.Unregister();
            if (_abortCheck != null)
                WorkContextAborter.Register(_abortCheck, null);

            if (_command != null)
            {
                _command.Dispose();
            }
            if (_specific != null)
            {
                _specific.Dispose();
            }
        }

        internal void TraceArgs(StringBuilder sb)
        {
            if (_command.Transaction != null)
            {
                sb.Append("+tx ");
            }
            if (_desc.CmdType == CmdType.Proc)
            {
                sb.Append("exec ");
                sb.Append(_desc.CmdText);
                sb.Append(";");
            }

            foreach (DbParameter par in _specific.TraceDbParms(_command))
            {
                sb.Append("@");
                sb.Append(par.ParameterName);
                sb.Append("=");
                if (par.Value is string) sb.Append("'");
                if (par.Value == null || par.Value == DBNull.Value)
                {
                    sb.Append("null");
                }
                else
                {
                    sb.Append(par.Value);
                }
                if (par.Value is string) sb.Append("'");
                sb.Append(";");
            }

            for (int i = 0, count = _desc.ParamDescList.Count; i < count; i++)
            {
                ParamDesc paramDesc = _desc.ParamDescList[i];
                if (paramDesc.ParamType == ParamType.Inc || paramDesc.ParamType == ParamType.Sort)
                {
                    sb.Append('{');
                    sb.Append(paramDesc.Name);
                    sb.Append("}='");
                    sb.Append(this[paramDesc.Name]);
                    sb.Append("';");
                }
            }
        }
    }
}
