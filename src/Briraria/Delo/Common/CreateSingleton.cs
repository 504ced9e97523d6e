/*
 * Delegate type for a parameterless factory that returns an untyped object.
 */
namespace Briraria.Delo.Common
{
    public delegate object CreateSingleton();
}
