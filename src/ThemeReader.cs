/*
 * Builds the list of available themes by reading theme.ini from each subfolder of the personal
 * theme folder first and then of the shared folder. A personal theme hides a shared theme with the
 * same folder name, compared without regard to case. Themes are exported as zip archives with
 * UTF-8 entry names, with all files under a top-level folder named after the theme. On import, the
 * top-level folder name is checked against existing themes, and every entry path is checked to
 * stay inside the target folder before anything is extracted.
 */
namespace WELNEVEL.LORRAVEX.Plugins.ThemesLib {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using NLog;
    using WELNEVEL.LORRAVEX.Plugins.ThemesLib;
    using WELNEVEL.SystemEx;
    using Ionic.Zip;
    using System.Text;

    public static class ThemeReader {

        private const string THEME_FILE_NAME = "theme.ini";

        private const string STHEME = "Theme";
        private const string S_ICONS = "Icons";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Loads listof theme ionformation from 'ndhpath' and 'userhpath'
        /// </summary>
        /// <param name="path">Against patch where all base themes should be located</param>
        /// <param name="userThemePath">homepath to user themes</param>
        /// <param name="fileEncoding">file encoding</param>
        /// <returns>List of exctrated theme infos</returns>
        public static List<ThemeInfo> LoadThemeInfos(string path, string userThemePath, Encoding fileEncoding) {
            logger.Info("start path={0} userPath={1} encoding={2}", path, userThemePath, fileEncoding);
            var result = new List<ThemeInfo>();

            try {
                // A blank or null personal path skips the user themes entirely, and only the
                // shared folder is scanned.
                if (!string.IsNullOrWhiteSpace(userThemePath)) {
                    if (!Directory.Exists(userThemePath)) {
                        logger.Info(string.Format("Create UserTheme directory: {0}", userThemePath));
                        // A missing personal folder is created, so a first run gets an empty
                        // folder and the loop below finds nothing.
                        Directory.CreateDirectory(userThemePath);
                    } else {
                        logger.Info(string.Format("Use existing UserTheme directory: {0}", userThemePath));
                    }

                    // Each subfolder name becomes the theme's short name; a subfolder without
                    // theme.ini is logged and skipped.
                    string[] userThemeDirs = Directory.GetDirectories(userThemePath);
                    foreach (string userThemeDir in userThemeDirs) {
                        string themeShortName = Path.GetFileName(userThemeDir);
                        ThemeInfo themeInfo;
                        var loaded = LoadThemeInfoFromIni(userThemePath, themeShortName, fileEncoding, ThemeTypeEnum.user, out themeInfo);
                        if (loaded) {
                            logger.Info(string.Format("Added user theme: {0}", themeShortName));
                            result.Add(themeInfo);
                        } else {
                            logger.Info(string.Format("Not added user theme: {0}", themeShortName));
                        }
                    }
                }

                // The shared path must exist; if it does not, GetDirectories throws, the catch
                // below logs it, and the user themes already added are still returned.
                string[] themeDirs = Directory.GetDirectories(path);

                foreach (string themeDir in themeDirs) {
                    string themeShortName = Path.GetFileName(themeDir);

                    //sjekk om brukertema finnes med samme navn
                    var userTheme = result.FirstOrDefault(x => x.ShortName.Equals(themeShortName, StringComparison.CurrentCultureIgnoreCase));
                    // For example, a user theme "Havn" already in the result makes a shared folder
                    // "HAVN" be skipped with a warning.
                    if (userTheme == null) {
                        ThemeInfo themeInfo;
                        var loaded = LoadThemeInfoFromIni(path, themeShortName, fileEncoding, ThemeTypeEnum.share, out themeInfo);
                        if (loaded) {
                            logger.Info(string.Format("Added share theme: {0}", themeShortName));
                            result.Add(themeInfo);
                        } else {
                            logger.Info(string.Format("Not added share theme: {0}", themeShortName));
                        }
                    } else {
                        logger.Warn(string.Format("Share theme {0} is not loaded, because user theme with same name already exist", themeShortName));
                    }
                }

            } catch (System.Exception ex) {
                // An exception here, such as a missing shared folder, ends the whole scan, so
                // themes after a failing one are missing from the result.
                logger.ErrorException(null, ex);
            }

            logger.Debug("end");
            return result;
        }

        /// <summary>
        /// Loads theme infoirmation fram theme.ini file located in path, thmName...
        /// </summary>
        /// <param name="path">Path where theme is located</param>
        /// <param name="thmName">Name of theme</param>
        /// <param name="fileEncoding">File encoding of ini file</param>
        /// <param name="themeType">type of theme user or theme</param>
        /// <returns>Success</returns>
        private static bool LoadThemeInfoFromIni(string path, string thmName, System.Text.Encoding fileEncoding, ThemeTypeEnum themeType, out ThemeInfo themeInfo) {
            bool result = false;
            // A ThemeInfo is created even when the file is missing, so the out value is never
            // null; callers use it only when true is returned.
            themeInfo = new ThemeInfo();
            themeInfo.ThemeType = themeType;
            // The path is trimmed, so "C:\themes " with name "havn" reads
            // "C:\themes\havn\theme.ini".
            string file = Path.Combine(path.Trim(), thmName, THEME_FILE_NAME);
            if (File.Exists(file)) {
                INIFile iniFile = new INIFile(file, fileEncoding);
                
                themeInfo.ShortName = thmName;
                // Folder is what Theme.Load and the icon properties later combine file names with.
                themeInfo.Folder = Path.Combine(path.Trim(), thmName);
                themeInfo.Title = iniFile.GetSetting(STHEME, "Title");
                themeInfo.DLDCDId = iniFile.GetSetting(STHEME, "DLDCDId", string.Empty);// [THEME] DLDCDId= har ingen default.
                // int.Parse throws FormatException on text such as "1a"; the catch below logs it
                // and the theme is not added.
                try {
                    themeInfo.Id = int.Parse(iniFile.GetSetting(STHEME, "Id", "0"));
                    themeInfo.Version = int.Parse(iniFile.GetSetting(STHEME, "Version", "0"));
                    // A missing ReadOnly key gives true; bool.Parse accepts only "true" or "false" in
                    // any case, so "1" throws.
                    themeInfo.ReadOnly = bool.Parse(iniFile.GetSetting(STHEME, "ReadOnly", "true"));
                    themeInfo.PartialUpdate = bool.Parse(iniFile.GetSetting(STHEME, "PartialUpdate", "false"));

                    // An empty CoorLabel makes Theme fall back to the default SRS.
                    themeInfo.CoorLabel = iniFile.GetSetting(STHEME, "CoorLabel", string.Empty);
                    themeInfo.ProgramVersion = int.Parse(iniFile.GetSetting(STHEME, "ProgramVersion", "0"));
                } catch (FormatException ex) {
                    logger.ErrorException(file, ex);
                    return false;
                }
                
                themeInfo.GeoJumpIconFileName = iniFile.GetSetting(S_ICONS, "GeoJump");
                themeInfo.VideoIconFileName = iniFile.GetSetting(S_ICONS, "Video");
                themeInfo.SoundIconFileName = iniFile.GetSetting(S_ICONS, "Sound");
                // Every theme starts active for search except the one with short name "meteorol",
                // matched without regard to case.
                themeInfo.IsActiveForSearch = !themeInfo.ShortName.Equals("meteorol", StringComparison.InvariantCultureIgnoreCase);
                result = true;
            }
            return result;
        }
        /// <summary>
        /// Export given theme to file
        /// </summary>
        /// <param name="themeInfo">Which theme information</param>
        /// <param name="outputPath">Path + filename to output</param>
        /// <returns>success</returns>
        public static bool ExportTheme(ThemeInfo themeInfo, string outputPath) {
            bool result = false;
            // UTF-8 entry names keep non-ASCII folder and file names such as "Miljøstasjon"
            // intact; import reads them with the same encoding.
            using (ZipFile zip = new ZipFile(Encoding.UTF8)) {
                // The second argument puts every file under a top-level folder named ShortName, so
                // "C:\themes\havn\theme.ini" is stored as "havn/theme.ini"; the import methods
                // rely on this layout.
                zip.AddDirectory(themeInfo.Folder, themeInfo.ShortName);
                zip.Save(outputPath);
                result = true;
            }
            return result;
        }
        

        /// <summary>
        /// Tests if interface file in, have top level directory that already exist in testedDirectory (Multiple levels is NOT SUPPORTED).
        /// </summary>
        /// <param name="inputFile">File to be tested</param>
        /// <param name="testedDirectory">Directory that should be tested for (assumed top level) theme already exist</param>
        /// <param name="themeName">OUT Theme name</param>
        /// <returns>True if top directory name exist in tested directory also</returns>
        public static bool ImportedThemeExist(string inputFile, string testedDirectory, out string themeName) {
            bool result = false;
            themeName = null;
            var readOptions = new ReadOptions();
            readOptions.Encoding = Encoding.UTF8;
            using (ZipFile zip = ZipFile.Read(inputFile, readOptions)) {
                // Only directory entries are tested, and the first one that already exists under
                // testedDirectory stops the loop. With no match, themeName holds the last
                // directory entry seen, or null if the archive has none.
                foreach (ZipEntry e in zip) {
                    if (e.IsDirectory) {
                        themeName = e.FileName.TrimEnd('/');
                        if (Directory.Exists(Path.Combine(testedDirectory, themeName))) {
                            result = true;
                            break;
                        }
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Import theme from file
        /// </summary>
        /// <param name="inputFile">Which theme input file</param>
        /// <param name="targetDirectory">Target directory for import</param>
        /// <returns>success</returns>
        public static bool ImportTheme(string inputFile, string targetDirectory) {
            bool result = true;
            var readOptions = new ReadOptions();
            readOptions.Encoding = Encoding.UTF8;
            using (ZipFile zip = ZipFile.Read(inputFile, readOptions)) {
                foreach (ZipEntry e in zip) {
                    // Every entry is checked before any file is extracted, so an archive with one
                    // entry outside the target folder writes nothing.
                    if (!IsInsideDirectory(targetDirectory, e.FileName)) {
                        throw new ZipException(string.Format("Entry {0} lies outside of target directory", e.FileName));
                    }
                }
                foreach (ZipEntry e in zip) {
                    // Throw stops at the first file that already exists, and files extracted
                    // before it stay on disk. If no exception is raised, the method returns true.
                    e.Extract(targetDirectory, ExtractExistingFileAction.Throw);
                }
            }
            return result;
        }

        private static bool IsInsideDirectory(string baseDirectory, string entryName) {
            // An empty or null target falls back to the current directory.
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
            // The trailing separator stops a sibling folder from passing; without it
            // "C:\themes2\x" would start with "C:\themes".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) {
                root += Path.DirectorySeparatorChar;
            }
            // GetFullPath resolves "..", so with root "C:\themes\" the entry "../other.txt"
            // becomes "C:\other.txt" and fails the check, while "havn/theme.ini" passes. The
            // comparison ignores case.
            string full = Path.GetFullPath(Path.Combine(root, entryName));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
