using System;

namespace Briraria.Delo.Abstractions.ExtProt
{
    /// <summary>
    /// Операция над объектом для внешнего протокола
    /// </summary>
    public enum ExtProtOperation
    {
        Add,
        Edit,
        Delete
    }

    /// <summary>
    /// Результат операции
    /// </summary>
    public enum OperResult
    {
        Success,
        Fail
    }

    /// <summary>
    /// Запись внешнего протокола; её содержимое задают билдеры вызывающего приложения
    /// </summary>
    public class ExtProtInfo
    {
    }

    /// <summary>
    /// Запись буфера внешнего протокола
    /// </summary>
    public interface IExtProtWrite
    {
        void WriteBuf(ExtProtInfo[] buf, OperResult result, string comment);
    }
}
