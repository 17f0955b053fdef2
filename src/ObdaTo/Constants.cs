/*
 * Centralizes fixed names and paths: two JSON files each get a per-user location under the roaming
 * application-data folder and a default copy beside the executing add-in assembly, plus parameter
 * group labels, string separators, a file-name character set with its replacement, and the layered
 * host categories.
 */
namespace ObdaTo
{
    using System;
    using System.Collections.Generic;
    using Autodesk.Revit.DB;
    using System.IO;
    using System.Reflection;

    public static class Constants
    {
        #region file names
        public const string FOLDER = "Seltator\\OneClick LCA\\2019";
        public const string RESOURCE_DUMP = "resource_dump.json";
        public const string SPECIAL_RULES = "additionalSpecifications.json";

        /// <summary>
        /// Resolved once at type initialization to AppData\Roaming, then FOLDER, then
        /// resource_dump.json for the current user; whether the file exists is not checked here.
        /// </summary>
        public static readonly string FILE_PATH_RESOURCE_DUMP = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                FOLDER,
                RESOURCE_DUMP);
        /// <summary>
        /// Built from the loaded assembly's location, so it points at the folder the add-in is
        /// installed in rather than at the user's copy.
        /// </summary>
        public static readonly string FILE_PATH_DEFAULT_RESOURCE_DUMP = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                Constants.RESOURCE_DUMP);

        public static readonly string FILE_PATH_SPECIAL_RULES = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                FOLDER,
                SPECIAL_RULES);
        public static readonly string FILE_PATH_DEFAULT_SPECIAL_RULES = Path.Combine(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
            Constants.SPECIAL_RULES);

        public const string TXT_EXTENSION = ".txt";
        #endregion

        #region parameters
        public const string PARAMETERS_GROUP = "SeltaDex - parameters";
        public const string PARAMETERS_DESC = "SeltaDex - custom parameter";
        #endregion
        #region string
        public const string ENTER = "\r\n";
        public const string COLON = ":";
        #endregion
        public const char CHARACTER_REPLACE_RESERVED = '_';

        public static readonly IEnumerable<BuiltInCategory> CATEGORIES_WITH_LAYERS = new List<BuiltInCategory>()
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_Ceilings
        };
        
        /// <summary>
        /// These nine are the characters Windows forbids in file names; CHARACTER_REPLACE_RESERVED
        /// is a single underscore available for substituting them.
        /// </summary>
        public static readonly char[] RESERVED_CHARACTERS = new char[] { 
            '<', '>', ':', '"', '\\', '/', '|', '?', '*' 
        };
    }
}
