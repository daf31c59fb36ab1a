/*
 * Holds the settings of one theme as read from its theme.ini file, plus the folder the theme was
 * found in. ThemeReader fills every field when it builds the list of themes, and Theme later uses
 * ShortName and Folder to find the theme database and CoorLabel to choose the coordinate system.
 * Only IsActiveForSearch sends a change notification, so a bound view refreshes when that flag
 * changes. Changes to any other property are not announced.
 */
namespace WELNEVEL.LORRAVEX.Plugins.ThemesLib {
    using System.IO;
    using System.ComponentModel;
    using NLog;
    using WELNEVEL.LORRAVEX.Plugins.ThemesLib;
    using WELNEVEL.SystemEx;

    /// <summary>
    /// Contains all info about theme.
    /// </summary>
    public class ThemeInfo : INotifyPropertyChanged {
        /// <summary>
        /// The icon file is always this fixed name inside the theme folder; the theme.ini file does
        /// not set it.
        /// </summary>
        private const string THEME_ICON = "theme.bmp";
        /// <summary>
        /// Backing field, so the setter can raise PropertyChanged after storing the value.
        /// </summary>
        private bool _isActiveForSearch;


        /// <summary>
        /// ThemeReader sets this to user for themes from the personal folder and share for themes
        /// from the shared folder.
        /// </summary>
        public ThemeTypeEnum ThemeType { get; set; }

        /// <summary>
        /// Id of theme (should be unique)
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Title of theme
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// Name of theme file
        /// </summary>
        public string ShortName { get; set; }
        /// <summary>
        /// Distance data distribution centre id
        /// </summary>
        public string DLDCDId { get; set; }
        /// <summary>
        /// Version of theme
        /// </summary>
        public int Version { get; set; }
        /// <summary>
        /// Is Theme Read-Only?
        /// </summary>
        public bool ReadOnly { get; set; }
        /// <summary>
        /// Is Theme Partial Updatable?
        /// </summary>
        public bool PartialUpdate { get; set; }
        /// <summary>
        /// Label of coordinate system
        /// </summary>
        public string CoorLabel { get; set; }
        /// <summary>
        /// Name of placename-coordinate system (nullable)
        /// </summary>
        public string PlaceNameCoorsystemName { get; set; }
        /// <summary>
        /// Name of backing coordinate system (nullable)
        /// </summary>
        public string CoorsystemName { get; set; }
        /// <summary>
        /// Program version
        /// </summary>
        public int ProgramVersion { get; set; }
        /// <summary>
        /// Is theme loaded/active for searching places, regisrations
        /// </summary>
        public bool IsActiveForSearch {
            get {
                return _isActiveForSearch;
            }
            set {
                _isActiveForSearch = value;
                // Raised on every set, even when the new value equals the old one. The lambda
                // supplies the property name to the extension method.
                PropertyChanged.Raise(() => this.IsActiveForSearch);
            }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Current migth be null if no data is loaded into DATABASE
        /// </summary>
        public string PlaceNameDatabaseName { get; set; }
        /// <summary>
        /// Computed folder path of theme
        /// </summary>
        public string Folder { get; set; }
        /// <summary>
        /// Geojump icon filename
        /// </summary>
        public string GeoJumpIconFileName { get; set; }
        /// <summary>
        /// Video icon filename
        /// </summary>
        public string VideoIconFileName { get; set; }
        /// <summary>
        /// Sound icon filename
        /// </summary>
        public string SoundIconFileName { get; set; }
        /// <summary>
        /// Gets icon file name - name deprecated but killept for comaptibtlty
        /// Should use <see cref="GetIconPath"/> instead
        /// </summary>
        public string IconFilename {
            get {
                // Path.Combine throws ArgumentNullException while Folder is still null, so read
                // this only after ThemeReader has set Folder.
                return Path.Combine(Folder, THEME_ICON);
            }
        }
        /// <summary>
        /// Gets Icon path of theme [using folder]
        /// </summary>
        /// <returns>Path of theme Icon</returns>
        public string GetIconPath {
            get {
                // Gives the same result as IconFilename, for example Folder "C:\themes\havn" gives
                // "C:\themes\havn\theme.bmp".
                return Path.Combine(Folder, THEME_ICON);
            }            
        }
        /// <summary>
        /// URL to remote homepage
        /// </summary>
        public string IndexURL {
            get;
            set;
        }
    }
}
