/*
 * Reads the current work context's "IsDBClosed" scalar as an integer level.
 */
using System;
using Briraria.Delo.Common;

namespace Briraria.Delo.App
{
  [Obsolete]
  public class CheckDbClosed : OneForAll<CheckDbClosed>
  {
    public int CloseLevel { get; private set; }
    public override void Fill(CheckDbClosed prev)
    {
      CloseLevel = int.Parse(WorkContext.Current.Head.FetchScalar("IsDBClosed") as string ?? "0");
      // Only the first fill, without a previous value, sets refresh intervals.
      if (prev == null) RefreshInterval(60000, 60000);
    }
  }
}
