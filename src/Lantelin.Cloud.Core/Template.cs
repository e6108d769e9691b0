/*
 * Fills "{key}" placeholders in a text from a dictionary.
 */
namespace Lantelin.Cloud.Core.Tools
{
    public static class Template
    {
        /// <summary>
        /// Each key's placeholder is replaced everywhere, one key at a time, and null values become
        /// empty text.
        /// </summary>
        public static string Render(string template, Dictionary<string, object> values)
            => values.Aggregate(template, (text, value) => text.Replace("{" + value.Key + "}", Convert.ToString(value.Value)));
    }
}
