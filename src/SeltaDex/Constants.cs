/*
 * Holds fixed names and paths for the settings files: the per-user settings file lives under the
 * roaming application data folder, and the default settings file sits beside the running assembly.
 */
using System;

namespace SeltaDex
{
    public static class Constants
    {
        public const string FOLDER = @"Seltator\OneClick LCA\2018";
        public const string INI_FILE = "Settings.ini";
        public const string DEFAULT_INI_FILE = "DefaultSettings.ini";

        /// <summary>
        /// Path.Combine only builds the string, so nothing here creates the folder.
        /// </summary>
        public static readonly string INI_FILE_PATH = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                Constants.FOLDER,
                Constants.INI_FILE);

        /// <summary>
        /// This is resolved from the executing assembly's location.
        /// </summary>
        public static readonly string INI_FILE_PATH_DEFAULT_SETTINGS = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
            Constants.DEFAULT_INI_FILE);

        // Help files
        public const string HELP_MATERIALS = "materials_help";
        public const string HELP_COST_DATA = "cost_data_help";
    }
}
