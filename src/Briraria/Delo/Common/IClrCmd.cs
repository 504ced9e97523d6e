namespace Briraria.Delo.Common
{
    using System.Collections.Generic;
    using Briraria.Delo.Model;

    /// <summary>
    /// Clr процедура для выполнения в контексте пользователя
    /// </summary>
    [System.Obsolete]
    public interface IClrCmd
    {
        /// <summary>
        /// Параметры: имя(таблицы аттрибута) значение
        /// </summary>
        /// <param name="args"></param>
        /// <returns>benum.BusinessProcessExecutionEvent</returns>
        int Execute(IHead head, IDictionary<string, object> args);
    }
}
