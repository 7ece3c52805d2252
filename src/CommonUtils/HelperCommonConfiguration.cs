using System;
using System.IO;

namespace IxneVia.Client.CommonUtils
{
    /// <summary>
    /// Static path helpers for the local data folders. Each property recomputes its path on every
    /// read, so nothing is cached between calls.
    /// </summary>
    public static class HelperCommonConfiguration
    {
        #region [ Ixnevia program data settings ]

        /// <summary>
        /// get Ixnevia program data folder
        /// </summary>
        public static string IxneviaProgramDataFolder
        {
            get
            {
                // CommonApplicationData is machine-wide and shared by all users, unlike
                // IxneviaAppDataFolder, which lives under the per-user LocalApplicationData.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixnevia");
            }
        }

        /// <summary>
        /// get Ixnevia store versions folder
        /// </summary>
        public static string IxneviaStoreVersionsFolder
        {
            get
            {
                return Path.Combine(IxneviaProgramDataFolder, "Store");
            }
        }

        #endregion [ Ixnevia program data settings ]


        #region [ Ixnevia app data settings ]

        /// <summary>
        /// get Ixnevia app data folder
        /// </summary>
        public static string IxneviaAppDataFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixnevia");
            }
        }

        /// <summary>
        /// get Ixnevia PackagesCache folder
        /// </summary>
        public static string PackagesCacheFolder
        {
            get
            {
                return Path.Combine(IxneviaAppDataFolder, "PackagesCache");
            }
        }

        /// <summary>
        /// get Ixnevia Crashes folder
        /// </summary>
        public static string CrashesFolder
        {
            get
            {
                return Path.Combine(IxneviaAppDataFolder, "Crashes");
            }
        }

        /// <summary>
        /// File name only, with no folder; callers must join it to a crash folder themselves.
        /// </summary>
        public const string k_CrashMetadataFileName = "Crash.json";
        
        /// <summary>
        /// get Ixnevia already sent crash file
        /// </summary>
        public static string AlredySentCrashHashesFile
        {
            get
            {
                // This file lives inside CrashesFolder, so code that clears or enumerates that
                // folder also sees it.
                return Path.Combine(CrashesFolder, "SentHashsVersion.json");
            }
        }

        /// <summary>
        /// get Ixnevia savedCrashes folder
        /// </summary>
        public static string SavedCrashesFolder
        {
            get
            {
                return Path.Combine(IxneviaAppDataFolder, "SavedCrashes");
            }
        }

        /// <summary>
        /// get Ixnevia Logs folder
        /// </summary>
        public static string LogsFolder
        {
            get
            {
                return Path.Combine(IxneviaAppDataFolder, "Log");
            }
        }

        public static string TempFolder
        {
            get
            {
                // Unlike the other folder properties, this one creates the folder on first read,
                // so every access touches the disk.
                string retFolder = Path.Combine(IxneviaAppDataFolder, "Temp");

                // Exists then CreateDirectory is not atomic, but CreateDirectory does not fail if
                // the folder already exists, so a concurrent create is harmless.
                if (!Directory.Exists(retFolder))
                {
                    Directory.CreateDirectory(retFolder);
                }

                return retFolder;
            }
        }

        /// <summary>
        /// Generate temporary file name (we dont create the file, just generate a unique file name)
        /// </summary>
        /// <returns>temporary file full path</returns>
        public static string GenerateTempFileName()
        {
            // The "N" format gives 32 hex digits with no dashes and no extension, for example
            // "3f2504e04f8911d39a0c0305e82c3301".
            string fileName = Guid.NewGuid().ToString("N");
            string tempfileName = Path.Combine(TempFolder, fileName);

            return tempfileName;
        }

        #endregion [ Ixnevia app data settings ]
    }
}
