using Newtonsoft.Json;

namespace ValdaTec
{
    /// <summary>
    /// The JSON serializer settings used for the product's stored and transferred data.
    /// </summary>
    public static class JsonHelpers
    {
        /// <summary>
        /// Returns new serializer settings: null values are left out, and collections and objects read from JSON replace
        /// the defaults set by constructors instead of being merged into them.
        /// </summary>
        public static JsonSerializerSettings GetSerializerSettings(Formatting formatting = Formatting.None)
        {
            return new JsonSerializerSettings
            {
                Formatting = formatting,
                NullValueHandling = NullValueHandling.Ignore,
                ObjectCreationHandling = ObjectCreationHandling.Replace
            };
        }
    }
}
