/*
 * Gives each command id a stable small index within a per-type list: each reference type gets a
 * 50-slot string array created on first use. Offset scans that array for the interned id and, if
 * it is absent, appends it to the first empty slot under a lock on the array. Slots fill in order,
 * so the first null slot ends the scan.
 */
using System;
using System.Collections.Concurrent;

namespace Briraria.Delo.Entities
{
  internal static class CacheCmdMap
  {
    private static ConcurrentDictionary<Type, string[]> _SpecCmdMap = new ConcurrentDictionary<Type, string[]>();

    public static int Offset(Type refType, string specCmdId)
    {
      var list = CmdList(refType);
      var refstring = string.Intern(specCmdId);

      for (var i = 0; i < list.Length; i++)
      {
        if (list[i] == null) break;
        if (list[i] == refstring) return i;
      }

      return AppendOffset(list, refstring);
    }

    private static string[] CmdList(Type refType)
    {
      if (_SpecCmdMap.TryGetValue(refType, out var exist))
      {
        return exist;
      }

      // AddOrUpdate keeps an array another thread stored first, so every caller for a type works
      // on the same array.
      return _SpecCmdMap.AddOrUpdate(refType, new string[50], (t, old) => old);
    }

    private static int AppendOffset(string[] map, string specCmdId)
    {
      lock (map)
      {
        for (var i = 0; i < map.Length; i++)
        {
          if (map[i] == specCmdId) return i; //другой поток нас опередил и добавил эту команду

          if (map[i] == null)
          {
            //есть ещё место
            map[i] = specCmdId;
            return i;
          }
        }
      }
      // Reached only when all 50 slots hold other ids.
      return -1;
    }
  }
}
