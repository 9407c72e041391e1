/*
 * Declares an internal class with no members in the interfaces namespace.
 */
namespace Dalvetra.Interfaces
{
    internal class IPrintService
    {
    }
}
