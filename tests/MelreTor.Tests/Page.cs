using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Text.Json;

namespace MelreTor.Tests
{
    /// <summary>
    /// Plays the page's side of the pribenixApp calls, as CefSharp hands values across: records as
    /// ExpandoObjects, arrays as List&lt;object&gt;, whole numbers as int and others as double, dates
    /// as DateTime; returned objects are read by their property names, as the browser sees them.
    /// </summary>
    static class Page
    {
        public static dynamic Record(object value) => Convert(value);

        public static List<dynamic> List(params object[] records)
        {
            var list = new List<dynamic>();
            foreach (var record in records) list.Add(Convert(record));
            return list;
        }

        public static JsonElement Read(object result) => JsonSerializer.SerializeToElement(result);

        static object Convert(object value)
        {
            switch (value)
            {
                case null: return null;
                case string or bool or int or System.DateTime: return value;
                case long or decimal or float or double:
                    var number = System.Convert.ToDouble(value);
                    return number == (int)number ? (int)number : number;
                case IEnumerable items:
                    var list = new List<object>();
                    foreach (var item in items) list.Add(Convert(item));
                    return list;
            }
            IDictionary<string, object> record = new ExpandoObject();
            foreach (var property in value.GetType().GetProperties())
                record[property.Name] = Convert(property.GetValue(value));
            return record;
        }
    }
}
