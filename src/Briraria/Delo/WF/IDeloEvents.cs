/*
 * Workflow data-exchange contract correlated by a subscription id. Subscribe and SubscribeForEvent
 * start a correlation. Unsubscribe, Confirm and ObjectChanged must carry the same id, and the
 * event reads it from the SubscriptionId property of its arguments.
 */
using System;
using System.Collections.Generic;
using System.Workflow.Activities;
using Briraria.Delo.Common;
using System.Workflow.Runtime.Hosting;

namespace Briraria.Delo.WF
{
    // Симметричные обратные вызовы для уведомления процессов (правила событий и контролов)
    [ExternalDataExchange]
    [CorrelationParameter("subscriptionId")]
    public interface IDeloEvents
    {
        [CorrelationInitializer]
        void Subscribe(EntityBaseRef entityRef, EntityBase entity, string subscriptionId);

        [CorrelationInitializer]
        void SubscribeForEvent(IDictionary<String, String> eventFilter, string subscriptionId);

        void Unsubscribe(string subscriptionId);

        void Confirm(string subscriptionId);

        [CorrelationAlias("subscriptionId", "SubscriptionId")]
        event EventHandler<ObjectEventArgs> ObjectChanged;
    }
}
