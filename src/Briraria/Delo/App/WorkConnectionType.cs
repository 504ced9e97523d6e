/*
 * Two connection kinds, USER as 0 and APP as 1.
 */
namespace Briraria.Delo.App
{
    internal enum WorkConnectionType
    {
        USER = 0,
        APP = 1,
    }
}
