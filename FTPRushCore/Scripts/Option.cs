/*
 * Exposes Options.Setting to scripts and forwards Load and Save to Options, with a file argument
 * that defaults to null.
 */
using FTPRushCore.Settings;

namespace FTPRushCore.Scripts
{
    public static class Option
    {       
        public static Setting Setting
        {
            get { return Options.Setting; }
        }

        public static void Load(string settingFile = null)
        {
            Options.Load(settingFile);
        }

        public static void Save(string settingFile = null)
        {
            Options.Save(settingFile);
        }
    }
}
