/*
 * Holds process-wide settings and the active translation table, filled by the static constructor
 * in a fixed order: Load reads Setting, LoadLangList gathers language names, and LoadLang reads
 * Setting.Lang, so it has to come after Load. On iOS, settings go through Rush.GuiHelper under the
 * key "setting" instead of a file. On Android, iOS and Mac, languages come from embedded
 * resources; elsewhere the resources are first copied into a language folder under the program
 * location and read from there. Errors are caught and logged, or replaced by defaults, instead of
 * being thrown.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace FTPRushCore.Settings
{
    public static class Options
    {
        /// <summary>
        /// A successful Load assigns a new object here, so code still holding an earlier Setting
        /// keeps its old values.
        /// </summary>
        public static Setting Setting { get; private set; }

        public static Lang Lang { get; } = new Lang();


        /// <summary>
        /// LoadLangList appends to this list and never clears it.
        /// </summary>
        public static List<string> LangList { get; } = new List<string>();



        static Options()
        {
            Load();
            LoadLangList();
            LoadLang();
        }

        public static void LoadLangList()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // Matches embedded resources by name prefix, ignoring case, so every language JSON
                // compiled into the assembly is picked up.
                var resourceNames = assembly.GetManifestResourceNames().Where(r => r.StartsWith("FTPRushCore.Resource.language", StringComparison.OrdinalIgnoreCase));
                if (Rush.DeviceOS == DeviceOS.Android || Rush.DeviceOS == DeviceOS.iOS || Rush.DeviceOS == DeviceOS.Mac)
                {
                    foreach (string langNameWithExt in resourceNames)
                    {
                        // Drops the five characters of ".json" and takes the last dot-separated
                        // part through GetExtName. For example,
                        // "FTPRushCore.Resource.language.English.json" becomes
                        // "FTPRushCore.Resource.language.English" and then "English".
                        string langName = langNameWithExt.Substring(0, langNameWithExt.Length - 5);
                        LangList.Add(Rush.GetExtName(langName));
                    }
                }
                else
                {
                    string localLangFolder = Rush.ProgramLocation + "language/";
                    if (!Rush.DirectoryExist(localLangFolder))
                    {
                        Rush.MkDir(localLangFolder);
                    }
                    //store language file
                    foreach (string langNameWithExt in resourceNames)
                    {
                        // Strips the resource prefix to get a file name, so
                        // "FTPRushCore.Resource.language.English.json" is written to
                        // ProgramLocation + "language/English.json".
                        string filename = langNameWithExt.Substring("FTPRushCore.Resource.language.".Length);
                        filename = localLangFolder + filename;
                        // A file that already exists is left alone, so a translation edited or
                        // added on disk survives restarts instead of being replaced by the
                        // embedded copy.
                        if (!Rush.FileExist(filename))
                        {
                            string text = string.Empty;
                            using (Stream stream = assembly.GetManifestResourceStream(langNameWithExt))
                                using (StreamReader reader = new StreamReader(stream))
                                    text = reader.ReadToEnd();

                            using (StreamWriter sw = new StreamWriter(filename))
                            {
                                sw.Write(text);
                                sw.Close();
                            }
                        }
                    }

                    //read from local file
                    var directory = new DirectoryInfo(localLangFolder);
                    // The list is built from the folder's contents, so any extra .json file placed
                    // there shows up as a language even without a matching resource.
                    var files = directory.GetFiles();
                    foreach (var file in files)
                    {
                        var filename = file.Name;
                        if (Rush.GetExtName(filename) == "json")
                        {
                            LangList.Add(Rush.GetNameWithoutExt(filename));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Rush.Log(LogFrom.System, FTPRushCore.LogLevel.Error, ex.Message);
            }
        }

        /// <summary>
        /// This must run after Options.Load();
        /// </summary>
        public static void LoadLang(string lang = null)
        {
            try
            {
                // With no argument, the saved Setting.Lang is reloaded. With an argument,
                // Setting.Lang is overwritten before loading, so it already holds the new name
                // when the load is attempted.
                if (lang == null)
                {
                    lang = Setting.Lang;
                }
                else
                {
                    //set Lang if is loading new lang
                    Setting.Lang = lang;
                }
                if (Rush.DeviceOS == DeviceOS.Android || Rush.DeviceOS == DeviceOS.iOS || Rush.DeviceOS == DeviceOS.Mac)
                {
                    string resourceName = "FTPRushCore.Resource.language." + lang + ".json";
                    Lang.LoadLanguageResource(resourceName);
                }
                else
                {
                    // Desktop reads the copy that LoadLangList wrote; for example, lang "English"
                    // reads ProgramLocation + "language/English.json".
                    string filename = Rush.ProgramLocation + "language/" + lang + ".json";
                    Lang.LoadLanguageFile(filename);
                }
            }
            catch (Exception ex)
            {
                Rush.Log(LogFrom.System, FTPRushCore.LogLevel.Error, ex.Message);
                //if error occurs, load default language English
                if (lang != "English")
                {
                    LoadLang("English");
                }
            }
        }

        public static void Load(string settingFile = null)
        {
            // Read errors are logged only for an explicitly given file; a missing default
            // core_setting.json, as on a first run, quietly yields defaults.
            bool throwError = settingFile != null;

            // a ios hack, using file on ios cause trouble sometimes
            if (Rush.DeviceOS == DeviceOS.iOS)
            {
                try
                {
                    string text = Rush.GuiHelper.LoadSetting("setting");
                    Setting = JsonConvert.DeserializeObject<Setting>(text);
                    if (Setting == null)
                    {
                        Setting = new Setting();
                    }
                }
                catch (Exception)
                {
                    Setting = new Setting();
                }
                finally
                {
                    // Running Init in finally means whichever object ends up in Setting, whether
                    // loaded or new, gets its null lists and rule slots filled.
                    Setting.Init();
                }
                return;
            }

            if (settingFile == null)
            {
                settingFile = Rush.FileHelper.GetSettingFolder() + "core_setting.json";
            }
            else
            {
                // Explicit paths go through Rush.VerifyLocalPath by ref, so the path that is read
                // may differ from the one passed in.
                Rush.VerifyLocalPath(ref settingFile);
            }

            try
            {
                using (StreamReader sr = new StreamReader(settingFile))
                {
                    string text = sr.ReadToEnd();
                    Setting = JsonConvert.DeserializeObject<Setting>(text);
                    if (Setting == null)
                    {
                        Setting = new Setting();
                    }
                }
            }
            catch (Exception ex)
            {
                // a settings file that can't be read keeps the settings there are (the defaults at the start)
                Setting = Setting ?? new Setting();
                // The same throwError flag decides logging when the default file exists but holds
                // bad JSON, so that case is also silent.
                if (throwError)
                {
                    Rush.Log(LogFrom.System, FTPRushCore.LogLevel.Error, ex.Message);
                }
            }
            finally
            {
                Setting.Init();
            }
        }

        public static void Save(string settingFile = null)
        {
            // a ios hack, using file on ios cause trouble sometimes
            if (Rush.DeviceOS == DeviceOS.iOS)
            {
                try
                {
                    // Stores the same indented JSON under the "setting" key that the iOS branch of
                    // Load reads back; failures are logged, not thrown.
                    string text = JsonConvert.SerializeObject(Setting, Formatting.Indented);
                    Rush.GuiHelper.SaveSetting("setting", text);
                }
                catch (Exception ex)
                {
                    Rush.Log(LogFrom.System, FTPRushCore.LogLevel.Error, ex.Message);
                }
                return;
            }

            try
            {
                if (settingFile == null)
                {
                    settingFile = Rush.FileHelper.GetSettingFolder() + "core_setting.json";
                }
                else
                {
                    Rush.VerifyLocalPath(ref settingFile);
                }

                string text = JsonConvert.SerializeObject(Setting, Formatting.Indented);
                using (StreamWriter sr = new StreamWriter(settingFile))
                {
                    sr.Write(text);
                    sr.Close();
                }
            }
            catch (Exception ex)
            {
                Rush.Log(LogFrom.System, FTPRushCore.LogLevel.Error, ex.Message);
            }
        }
    }
}
