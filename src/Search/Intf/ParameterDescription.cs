/*
 * A plain name and value pair with public fields only.
 */
namespace Search.Intf {
  internal class ParameterDescription {
    public string Name;
    public object Value;
  }
}
