using System;
using System.Collections;
using System.Collections.Generic;
using Briraria.Delo.Common;

namespace Briraria.Delo.WF
{
#pragma warning disable 1591 // в интерфейсе нет комментариев
    // Доступные из процессов функции
    [System.Workflow.Activities.ExternalDataExchange]
    public interface IDeloApi
    {
        /// <summary>
        /// Загрузить объект для чтения
        /// </summary>
        EntityBase Load(EntityBaseRef entityRef);

        /// <summary>
        /// Поиск объектов
        /// </summary>
        IList Search(ref SearchArguments args);

        /// <summary>
        /// Вызвать хранимую процедуру
        /// </summary>
        void Execute(String procName, ref CmdArguments args);

        /// <summary>
        /// Вызвать хранимую процедуру с идентификацией пользователя
        /// </summary>
        void ExecuteImpersonated(string procName, ref CmdArguments args, int isnUser);


        /// <summary>
        /// Загрузить из хранилища по ключу (id)
        /// </summary>
        List<string> LoadCustomStorage(string id);

        /// <summary>
        /// Сохранить в хранилище. Возвращает предыдущую версию.
        /// </summary>
        List<string> SaveCustomStorage(string id, IEnumerable<string> values, EntityBaseRef ownerRef);
    }
#pragma warning restore 1591 // в интерфейсе нет комментариев
}
