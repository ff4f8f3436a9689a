/*
 * Declares an empty internal class with no fields or methods.
 */
namespace joinLineReserve.RegionToolkit
{
    internal class AichatCommand
    {
    }
}
