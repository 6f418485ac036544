/*
 * Declares an empty public class with no fields, properties or methods.
 */
namespace MelreTor.Data.Classes
{
    public class PriceBreak
    {
    }
}
