/*
 * Base class for settings kept as a JSON file. LoadConfig deserializes that file, or the default
 * JSON text when the file or its directory is missing. SaveConfig writes the object back, creating
 * the directory first.
 */
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Welrotec.SVM.Patch.Daemon
{
    abstract class PersistConfig
    {
        protected string ConfigFile;
        protected string ConfigDir;
        private string DefaultContents;

        protected PersistConfig(string configFile, string defaultConfigContents)
        {
            ConfigFile = configFile;
            ConfigDir = Path.GetDirectoryName(ConfigFile);
            DefaultContents = defaultConfigContents;
        }

        protected T LoadConfig<T>()
        {
            // The default text is parsed again on each call, so every caller gets a new object.
            if(!Directory.Exists(ConfigDir) || !File.Exists(ConfigFile))
                return JsonConvert.DeserializeObject<T>(DefaultContents);

            using (var sr = new StreamReader(ConfigFile))
            using (var reader = new JsonTextReader(sr))
            {
                var serializer = JsonSerializer.Create();
                return serializer.Deserialize<T>(reader);
            }
        }

        protected void SaveConfig<T>(T configData)
        {
            // Make config directory if it's missing
            if (!Directory.Exists(ConfigDir))
                Directory.CreateDirectory(ConfigDir);

            // FileMode.Create truncates any existing file, and the UTF-8 encoding writes no
            // byte-order mark.
            using (var sw = new StreamWriter(File.Open(ConfigFile, FileMode.Create), new UTF8Encoding(false)))
            {
                var serializer = JsonSerializer.Create();
                serializer.Serialize(sw, configData);
            }
        }
    }
}
