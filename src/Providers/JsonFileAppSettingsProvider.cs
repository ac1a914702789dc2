using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Providers
{
    /// <summary>
    /// A provider that reads settings from a JSON file, parsed once; nested keys are joined by ":"
    /// and array items use their index ("a:b:0"). A file that can't be parsed gives no keys.
    /// </summary>
    public class JsonFileAppSettingsProvider : FuncResolverAppSettingsProvider
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="JsonFileAppSettingsProvider"/> class.
        /// </summary>
        /// <param name="path">
        /// The path of the JSON file.
        /// </param>
        public JsonFileAppSettingsProvider(string path)
        {
            var settings = new JsonConfigurationFileParser().SafeParse(path) ?? new Dictionary<string, string>();
            GetSettingsFunc = (key, inOptions) => key != null && settings.TryGetValue(key, out var value) ? value : null;
            GetKeysFunc = () => settings.Keys.ToList();
        }
    }
}
