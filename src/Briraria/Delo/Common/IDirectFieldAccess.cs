/*
 * Contract for reading values by position after resolving an attribute name to a position.
 */
namespace Briraria.Delo.Common
{
    public interface IDirectFieldAccess
    {
        int FindPos(string attrName);

        object GetVal(int pos);

        bool CanUse { get; }

        object[] vals { get; }
    }
}
