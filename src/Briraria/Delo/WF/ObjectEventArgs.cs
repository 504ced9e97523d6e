/*
 * Serializable workflow event payload that carries a subscription id next to the workflow instance
 * id, so an ObjectChanged raise reaches the workflow that subscribed.
 */
using System;
namespace Briraria.Delo.WF
{
    [Serializable]
    public class ObjectEventArgs : System.Workflow.Activities.ExternalDataEventArgs
    {
        public ObjectEventArgs(Guid instanceId, string subscriptionId) : base(instanceId) 
        {
            SubscriptionId = subscriptionId;
        }

        string subscriptionId;

        public string SubscriptionId
        {
            get { return subscriptionId; }
            set { subscriptionId = value; }
        }
    }
}
