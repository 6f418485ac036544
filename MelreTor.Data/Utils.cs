using System.Dynamic;

namespace MelreTor.Data;

public class Utils
{

    /// <summary>
    /// True only when obj is a dynamic dictionary such as ExpandoObject holding a non-null value
    /// under name; any other object type falls into the catch and yields false.
    /// </summary>
    public static bool ObjHasProperty(dynamic obj, string name)
    {
        if (obj == null)
        {
            return false;
        }

        try
        {
            IDictionary<string, object> dictionary = obj as IDictionary<string, object>;
            return dictionary.ContainsKey(name) && dictionary[name] != null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Normalizes category strings by removing hyphens and converting to lowercase.
    /// </summary>
    /// <param name="category">The category string to normalize.</param>
    /// <returns>The normalized category string.</returns>
    public static string NormalizeCategoryString(string category)
    {
        // Null becomes an empty string so callers can compare without null checks.
        if (category == null)
        {
            return "";
        }
        
        // Invariant lowercasing keeps the result independent of the current culture, e.g.
        // "Sub-Total" gives "subtotal".
        return category.Replace("-", "").ToLowerInvariant();
    }
}
