/*
 * Mutable holder for parameter settings that ToParamDesc turns into a ParamDesc. Its defaults
 * match those CmdDescReader uses for missing attributes: a String In parameter with size 0, the
 * Default row version and no default value.
 */
using System;
using System.Data;

namespace Briraria.Delo.DB
{
  internal class ParamDescBuilder
  {
    public string Name = string.Empty;
    public DataType DataType = DataType.String;
    public ParamType ParamType = ParamType.In;
    public int Size = 0;
    public DataRowVersion SourceVersion = DataRowVersion.Default;
    public string DefaultValue = null;

    public ParamDesc ToParamDesc()
    {
      return new ParamDesc(Name, DataType, ParamType, Size, SourceVersion, DefaultValue);
    }
  }
}
