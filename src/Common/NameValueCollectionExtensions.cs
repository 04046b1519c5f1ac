using System.Collections.Specialized;
using System.ComponentModel;

namespace AA.Common
{
    public static class NameValueCollectionExtensions
    {
        /// <summary>
        /// The value under the key converted to T, or null where the key is absent or the value does not convert.
        /// </summary>
        public static T? GetNullable<T>(this NameValueCollection collection, string key) where T : struct
        {
            var value = collection[key];
            if (string.IsNullOrWhiteSpace(value))
                return null;

            try
            {
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value.Trim());
            }
            catch
            {
                return null;
            }
        }
    }
}
