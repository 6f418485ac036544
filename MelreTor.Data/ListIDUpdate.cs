/*
 * Pairs an integer ID with an optional QuickBooks ListID.
 */
namespace MelreTor.Data;

public class ListIDUpdate
{
    public int ID { get; set; }

    public string? ListID { get; set; }
}
