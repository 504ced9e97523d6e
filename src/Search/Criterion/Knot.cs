/*
 * Holds a root relation, a list of criteria and an opaque Tag. It stores only what callers set,
 * and the Criteria list is handed out directly, so callers fill it in place.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

using Search.Dictionary;

namespace Search.Criterion
{
  [ComVisible(false)]
  internal class Knot
  {
    private object _tag;
    private Relation _root;
    private List<Criterion> _criteria = new List<Criterion>();

    internal Knot()
    {
    }

    public Relation Root
    {
      [DebuggerStepThrough]
      get { return _root; }
      [DebuggerStepThrough]
      set { _root = value; }
    }

    public IList<Criterion> Criteria
    {
      [DebuggerStepThrough]
      get { return _criteria; }
    }

    public object Tag
    {
      [DebuggerStepThrough]
      get { return _tag; }
      [DebuggerStepThrough]
      set { _tag = value; }
    }
  }
}
