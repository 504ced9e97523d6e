/*
 * Keeps a process-wide table of named callbacks and runs all of them after entities change.
 * Register stores a procedure under a name, and either Start overload passes the work context and
 * the changed entity references to each stored procedure in turn.
 */
using System;
using System.Collections.Generic;
using Briraria.Delo.Entities;

namespace Briraria.Delo.Common
{
    public static class PostChangeActions
    {
        static Dictionary<string, PostChangeProcedure> _dic = new Dictionary<string, PostChangeProcedure>();
        public class PostChangeProcedure
        {
            public Action<WorkContext, IEnumerable<EntityBaseRef>> Start { get; protected set; }
            public PostChangeProcedure(Action<WorkContext, IEnumerable<EntityBaseRef>> start)
            {
                Start = start;
            }
        }
        public static void Start(WorkContext context, IEnumerable<EntityBaseRef> refs)
        {
            // Procedures run one after another on the caller's thread, so an exception from one
            // stops the rest.
            foreach (var post in _dic.Values)
                post.Start(context, refs);
        }
        public static void Start(WorkContext context, EntityBaseRef refa)
        {
            Start(context, new EntityBaseRef[] { refa });
        }
        //Хранит процедуру под указанным именем
        public static void Register(string name, Action<WorkContext, IEnumerable<EntityBaseRef>> start)
        {
            // Registering an existing name replaces the earlier procedure instead of adding a
            // second one.
            _dic[name] = new PostChangeProcedure(start);

        }

    }
}
