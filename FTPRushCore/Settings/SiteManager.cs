/*
 * Owns the process-wide site tree: the static constructor loads it, Save writes it back, Import
 * replaces it from a chosen file, and Export writes the separate SiteSettingExport object. On
 * Android and iOS the JSON lives in Rush.GuiHelper under the key "site"; elsewhere it lives in
 * site.json in the settings folder. Each load path ends in Init, so a missing root is rebuilt with
 * its two fixed folders. Load quietly falls back to an empty tree, while Save, Import and Export
 * log their errors.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace FTPRushCore.Settings
{
    public static class SiteManager
    {
        public static SiteSetting SiteSetting { get; set; }

        /// <summary>
        /// Starts as an empty tree separate from SiteSetting; Export writes this object, not the
        /// live sites, so it holds only what callers put into it.
        /// </summary>
        public static SiteSetting SiteSettingExport { get; set; } = new SiteSetting();

        static SiteManager()
        {
            Load();
        }

        public static void Load()
        {
            // a ios hack, using file on ios cause trouble sometimes
            if (Rush.DeviceOS == DeviceOS.Android || Rush.DeviceOS == DeviceOS.iOS)
            {
                // Android takes this branch as well as iOS, reading the "site" key that Save
                // writes in the same branch.
                try
                {
                    string text = Rush.GuiHelper.LoadSetting("site");
                    SiteSetting = JsonConvert.DeserializeObject<SiteSetting>(text);
                    if (SiteSetting == null)
                    {
                        SiteSetting = new SiteSetting();
                    }
                }
                catch (Exception)
                {
                    SiteSetting = new SiteSetting();
                }
                finally
                {
                    SiteSetting.Init();
                }
                return;
            }

            try
            {
                using (StreamReader sr = new StreamReader(Rush.FileHelper.GetSettingFolder() + "site.json"))
                {
                    string text = sr.ReadToEnd();
                    SiteSetting = JsonConvert.DeserializeObject<SiteSetting>(text);
                    if (SiteSetting == null)
                    {
                        SiteSetting = new SiteSetting();
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, including a missing site.json on a first run, starts an empty tree
                // that Init gives its default Quick Connect and FTPRush Sites folders. The
                // unreadable file stays on disk until the next Save overwrites it.
                SiteSetting = new SiteSetting();
            }
            finally
            {
                SiteSetting.Init();
            }
        }

        public static void Save()
        {
            // a ios hack, using file on ios cause trouble sometimes
            if (Rush.DeviceOS == DeviceOS.Android || Rush.DeviceOS == DeviceOS.iOS)
            {
                try
                {
                    string text = JsonConvert.SerializeObject(SiteSetting, Formatting.Indented);
                    Rush.GuiHelper.SaveSetting("site", text);
                }
                catch (Exception ex)
                {
                    Rush.Log(LogFrom.System, FTPRushCore.LogLevel.Error, ex.Message);
                }
                return;
            }

            try
            {
                string filename = Rush.FileHelper.GetSettingFolder() + "site.json";
                string text = JsonConvert.SerializeObject(SiteSetting, Formatting.Indented);
                using (StreamWriter sr = new StreamWriter(filename))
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

        public static void Import(string filename)
        {
            // VerifyLocalPath is called outside the try, so anything it throws reaches the caller,
            // unlike Export, where the same call sits inside its try.
            Rush.VerifyLocalPath(ref filename);
            try
            {
                using (StreamReader sr = new StreamReader(filename))
                {
                    string text = sr.ReadToEnd();
                    SiteSetting = JsonConvert.DeserializeObject<SiteSetting>(text);
                    if (SiteSetting == null)
                    {
                        SiteSetting = new SiteSetting();
                    }
                    // The message text comes from Options.Lang; referencing Options runs its
                    // static constructor first if it has not run yet.
                    Rush.Log(LogFrom.System, FTPRushCore.LogLevel.Status, Options.Lang[L.MENU_IMPORT_SITE] + " " + Options.Lang[L.SUCCESSFULLY]);
                }
            }
            catch (Exception ex)
            {
                // a file that can't be read keeps the sites there are
                SiteSetting = SiteSetting ?? new SiteSetting();
                Rush.Log(LogFrom.System, FTPRushCore.LogLevel.Error, ex.Message);
            }
            finally
            {
                SiteSetting.Init();
            }
        }

        public static void Export(string filename)
        {
            try
            {
                Rush.VerifyLocalPath(ref filename);
                string text = JsonConvert.SerializeObject(SiteSettingExport, Formatting.Indented);
                using (StreamWriter sr = new StreamWriter(filename))
                {
                    sr.Write(text);
                    sr.Close();
                }
                Rush.Log(LogFrom.System, FTPRushCore.LogLevel.Status, Options.Lang[L.MENU_EXPORT_SITE] + " " + Options.Lang[L.SUCCESSFULLY]);
            }
            catch (Exception ex)
            {
                Rush.Log(LogFrom.System, FTPRushCore.LogLevel.Error, ex.Message);
            }
        }
    }
}
