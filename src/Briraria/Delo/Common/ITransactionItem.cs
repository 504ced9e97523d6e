namespace Briraria.Delo.Common
{
    using System;

    /// <summary>
    /// Реализации IHead должны явно указывать, что класс реализует этот интерфейс,
    /// но при этом изменения в данном интерфейсе должно быть обязательно отражены
    /// и в самих реализациях.
    /// </summary>
    public interface IEntityTRIT : ITransactionItem
    {
        /// <summary>
        /// Current state of the entity being saved.
        /// </summary>
        EntityBase Entity { get; }

        /// <summary>
        /// State before changes, compared with Entity to work out HasChanges.
        /// </summary>
        EntityBase Original { get; }

        bool HasChanges { get; }

        /// <summary>
        /// Сравнение коллекций. Операция недешевая и может давать сбои при сравнении неинициализированных коллекций.
        /// </summary>
        bool HasChanged<T>(System.Collections.Generic.IEnumerable<T> list) where T : EntityBase;
    }

    /// <summary>
    /// Item for transaction (for this suitable any object)
    /// </summary>
    public interface ITransactionItem
    {
        /// <summary>
        /// Items in a transaction are saved sorted by this key, so it fixes the save order across
        /// items.
        /// </summary>
        string OrderKey { get; }

        /// <summary>
        /// Called for every item before any Save, then Save for all, then AfterSave for all.
        /// </summary>
        void BeforeSave();

        void Save();

        void AfterSave();

        /// <summary>
        /// Handler to run only after the whole transaction has committed.
        /// </summary>
        EventHandler AfterCommit { get; }
    }
}
