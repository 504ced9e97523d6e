using System.Xml;

namespace Briraria.Delo.WF
{
    // Сервисы для процессов
    [System.Workflow.Activities.ExternalDataExchange]
    public interface IDeloService
    {
        /// <summary>
        /// Конфигурация DELO.NET
        /// </summary>
        XmlDocument GetConfig();
        /// <summary>
        /// Конфигурация DELO.NET в виде строки
        /// </summary>
        string GetConfigString();

        /// <summary>
        /// Конфигурация машины
        /// </summary>
        XmlDocument GetParams();
        /// <summary>
        /// Конфигурация машины в виде строки
        /// </summary>
        string GetParamsString();
        /// <summary>
        /// PinNT и PcIsn
        /// </summary>
        int GetUserIsn();

        /// <summary>
        /// Takes and returns an int; the meaning of both values is set by the implementation.
        /// </summary>
        int SetDeleteCompleted(int deleteCompleted);

        /// <summary>
        /// Nullable, so a missing creator is returned as null rather than a sentinel.
        /// </summary>
        int? GetCreatorIsn();
    }
}
