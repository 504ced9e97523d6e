/*
 * Slot is a dictionary that always holds two integer entries, "Num" and "Version", both starting
 * at 1, and builds its Key from them. With defaults the Key is "1.1".
 */
using System.Collections.Generic;
using System;
using System.Web;
using System.Security.Cryptography;
using System.Xml.XPath;

namespace Briraria.Delo.Common
{
  /// <summary> Помещает в словарь две зарезервированные записи "Num" и "Version"
  ///  Num,Version-целые,для формиравания ключа
  /// </summary>
  public class Slot : Dictionary<string, object>
  {
    public Slot() { Num = 1; Version = 1; }
    public int Num
    {
      get { return (int)this["Num"]; }
      set { this["Num"] = value; }
    }
    public int Version
    {
      get { return (int)this["Version"]; }
      set
      {
        this["Version"] = value;
      }
    }
    public string Key
    {
      get { return string.Format("{0}.{1}", Num, Version); }
    }

    public T GetData<T>(string key)
    {
      object res;
      // Returns default(T) when the key is absent. A stored value of another type makes the cast
      // throw.
      return this.TryGetValue(key, out res) ? (T)res : default(T);
    }
  }
}
