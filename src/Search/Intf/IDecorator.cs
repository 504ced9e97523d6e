namespace Search.Intf
{
    using System.Collections.Generic;

    /// <summary>
    /// Декоратор декорирует примитивы языка SQL согласно типу СУБД
    /// </summary>
    internal interface IDecorator
    {
        /// <summary>
        /// Декорировать значение
        /// </summary>
        /// <remarks>
        /// Формат:
        /// Даты: yyyymmdd#
        /// Строки: 'строка'
        /// NULL: NULL
        /// Числа: как есть (пока что только со сточкой в качестве разделителя дробной цисти)
        /// </remarks>
        string DecoreValue(object value);

        /// <summary>
        /// Декорировать имя столбца
        /// </summary>
        /// <remarks>
        /// Формат: "entityAlias"."name"
        /// entityAlias - имя таблицы, синоним для таблицы или полный путь к таблице
        /// </remarks>
        string DecoreColumn(bool quoted, string[] value);

        /// <summary>
        /// Для параметров: порядковый вместо имени
        /// </summary>
        string DecoreParameter(object parameter);

        /// <summary>
        /// Декорировать функцию
        /// </summary>
        string DecoreFunction(Search.Nodes.FunctionNode function);

        /// <summary>
        /// Получить ключевое слово оператора
        /// </summary>
        string GetKeyword(Search.Nodes.OperatorType ot);

        /// <summary>
        /// Decorates a value as text, separate from the type-dependent format of DecoreValue.
        /// </summary>
        string DecoreTextValue(object value);

        string DecorateEntity(Search.Dictionary.Entity entity);

        /// <summary>
        /// Признак построения SQL
        /// </summary>
        /// <remarks>Если true, то отключает некоторые защитные механизмы
        /// (См. DcodeColumn для разделения областей IN-Parameter и native)
        /// </remarks>
        bool BuildAllSQL { get; set; }

        /// <summary>
        /// Applies the DBMS-specific syntax of the current decorator to the string.
        /// </summary>
        string DecoreSpecific(string s);

        string Collate(string s);

        /// <summary>
        /// Escapes the value for a LIKE pattern in the syntax of the current DBMS.
        /// </summary>
        string MakeEscape(string value);

        IDictionary<string, Search.Nodes.ValueNode> Parameters { get; set; }

        /// <summary>
        /// Restarts parameter numbering; it must be called before each new query so names begin
        /// again.
        /// </summary>
        void ResetCounter();

        /// <summary>
        /// Gives the next ordinal used in generated parameter names, so each parameter is unique
        /// within one query.
        /// </summary>
        int GetNextCounterValue();

        // описания параметров, сформированных декоратором
#pragma warning disable CA1819 // Properties should not return arrays
        ParameterDescription[] ParameterDescriptions { get; }
#pragma warning restore CA1819 // Properties should not return arrays
    }

    /// <summary>
    /// Тип банка данных
    /// </summary>
    internal enum DbmsType
    {
        /// <summary>
        /// Explicit values are fixed, so stored or configured codes keep their meaning.
        /// </summary>
        Oracle = 1,
        MSSql = 2,
        PgSql
    }
}
