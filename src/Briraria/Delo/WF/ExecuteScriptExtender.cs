/*
 * Extension methods that send a delegate to IDeloApi under the command name "ExecuteScript", in an
 * otherwise empty argument set under the key "$script". The impersonated form also passes a user
 * number to ExecuteImpersonated.
 */
using System;
using Briraria.Delo.Common;

namespace Briraria.Delo.WF
{
    public static class ExecuteScriptExtender
    {
        [Obsolete]
        public static void ExecuteScript(this IDeloApi api, Action script)
        {
            var args = new CmdArguments(new object[0]);
            args["$script"] = script;
            api.Execute("ExecuteScript", ref args);
        }

        [Obsolete]
        public static void ExecuteScriptImpersonated(this IDeloApi api, Action script, int isnUser)
        {
            var args = new CmdArguments(new object[0]);
            args["$script"] = script;
            api.ExecuteImpersonated("ExecuteScript", ref args, isnUser);
        }
    }
}
