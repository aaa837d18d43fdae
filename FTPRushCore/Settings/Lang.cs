/*
 * Holds one language's translations as a key-to-text dictionary read from JSON, either from a file
 * on disk or from a resource embedded in this assembly; each load replaces the whole dictionary.
 * The indexer looks up an L value by its enum name and falls back to that name when the key is
 * missing. For example, a dictionary without "SUCCESSFULLY" makes this[L.SUCCESSFULLY] return
 * "SUCCESSFULLY".
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace FTPRushCore.Settings
{
    public class Lang
    {
        private Dictionary<string, string> _Dict = new Dictionary<string, string>();

        public void LoadLanguageFile(string filename)
        {
            // Open or parse errors propagate to the caller and keep the previous dictionary,
            // because _Dict is only assigned after deserialization returns.
            using (StreamReader sr = new StreamReader(filename))
            {
                string text = sr.ReadToEnd();
                this._Dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(text);
            }
        }

        public void LoadLanguageResource(string resourceName)
        {
            // The name must match the embedded resource exactly, as Options builds it, for example
            // "FTPRushCore.Resource.language.English.json".
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(stream))
            {
                string text = reader.ReadToEnd();
                this._Dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(text);
            }
        }
        
        /// <summary>
        /// Return translated name for element
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public string this[L item]
        {
            get
            {
                string name = item.ToString();
                return (this._Dict.ContainsKey(name)) ? this._Dict[name] : name;
            }
        }
    }
}
