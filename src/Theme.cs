/*
 * Opens one theme's database, named ShortName + ".mdb" inside ThemeInfo.Folder, as soon as the
 * object is built. It then keeps the registration table and, when present, the lines table in
 * memory. Line and area shapes for a registration are built from the lines rows that carry that
 * registration's regid, taking the rows' x and y values in table order. The four-argument
 * constructor also picks the SRS code from ThemeInfo.CoorLabel. The two-argument constructor
 * leaves SRS at 0.
 */
namespace WELNEVEL.LORRAVEX.Plugins.ThemesLib {
    using System.Collections.Generic;
    using System.IO;
    using System.Data;
    using ThinkGeo.MapSuite.Core;
    using System;
    using System.ComponentModel;
    using System.Linq;


    public class Theme : INotifyPropertyChanged {
        //Subdir for theme for guivasics
        public const string GUIBASIC_DIR = "guibasics";
        //Media dir
        public const string GUIMEDIA_DIR = "guimedia";
        //Scripts dir
        public const string SCRIPTS_DIR = "scripts";
        //custom btnab dir
        public const string USERICON_DIR = "usericon";
        // subdir if folder
        public const string GLOBAL_THEME_DIR = "gtheme";

        public const string GLOBAL_THEME_MDA = "GTHEME.MDB";

        private const string UTM32_WGS84 = "u32_wgs84";
        private const string UTM32_ED50  = "u32_ed50";
        private const int UTM32_WGS84_SRS = 32632;
        private const int UTM32_ED50_SRS  = 23032;

        public const string REGTABLE_FIELD_X = "x";
        public const string REGTABLE_FIELD_Y = "y";
        public const string REGTABLE_FIELD_NAME = "name";
        public const string REGTABLE_FIELD_REGID = "regid";
        public const string REGTABLE_FIELD_ICON = "icon";
        public const string REGTABLE_FIELD_COLOR = "color";
        public const string REGTABLE_FIELD_GEOTYPE = "geotype";
        public const string REG_TABLE_NAME = "reg";
        public const string LINES_TABLE_NAME = "lines";
        public const string HEAD_LINES_TABLE_NAME = "headlines";

        public const string PLACENAMES_TABLE = "reg";

        public const string PLACENAMES_TABLE_FIELD_NAME = "name";
        public const string HAVNELIST_TABLE = "HAVNELISTE";

        public const string HAVNELIST_TABLE_FIELD_NAME = "name";

        public const string THEME_INDEX_HTML = "index.htm";

        public const string NAVISINFO_SUBDIR = "info";

        public const string PICTOGRA_SUBDIR = "pictogra";

        private ThemeInfo _themeInfo;

        /// <summary>
        /// Loaded NAME INDEX
        /// </summary>
        private object _nameIndexDataSet;
        private object _nameIndexDataSource;

        private object _placeNameDatabaseName;
        /// <summary>
        /// Opened database for placenames
        /// </summary>
        private object _placeNameDatabase;

        private object _placeNameDataSet;
        private object _placeNameDataSource;
        /// <summary>
        /// skjulingsskala for registreringer
        /// </summary>
        private double _showRegistrationMaxScale;
        /// <summary>
        /// skjulingsskala ministrek for registreringer
        /// </summary>
        private double _showMiniRegMaxScale;
        /// <summary>
        /// skjulingsskala for registreringer
        /// </summary>
        private double _globalShowRegistrationMaxScale;
        /// <summary>
        /// skjulingsskala ministrek for registreringer
        /// </summary>
        private double _globalShowMiniRegMaxScale;

        /// <summary>
        /// geojumpicon
        /// </summary>
        private string _geoJumpIconFileName;

        /// <summary>
        /// lydicon
        /// </summary>
        private string _soundIconFileName;

        /// <summary>
        /// videoicon
        /// </summary>
        private string _videoIconFileName;

        /// <summary>
        /// list of mal-files
        /// </summary>
        private List<string> _templates;

        /// <summary>
        /// list of maps icon files
        /// </summary>
        private List<string> _mapIcons;
        

        private LoaderMDB _database;
        private object _globalDatabase;

        public ThemeInfo ThemeInfo {
            get { return _themeInfo; }
            set { _themeInfo = value; }
        }
        private DataTable _regTable;
        private DataTable _linesTable;

        //global
        private object _globalRegTable;

        private string _themePath;

        private string _baseDir;
        /// <summary>
        /// Gets table of registration for theme
        /// </summary>
        public DataTable RegTable {
            get { return _regTable; }
            set { _regTable = value; }
        }
        /// <summary>
        /// Gets theme database
        /// </summary>
        public LoaderMDB ThemeDatabase {
            get { return _database; }
        }

        /// <summary>
        /// The chained constructor runs first, so Load has already opened the database before
        /// _baseDir and SRS are assigned.
        /// </summary>
        public Theme(string thmPath, string baseDir, int defaultSrs, ThemeInfo info) 
            : this(thmPath, info) {
            this._baseDir = baseDir;
            this.SRS = GuessSrsFromName(info, defaultSrs);
        }

        public Theme(string thmPath, ThemeInfo info) {
            _themePath = thmPath;
            _themeInfo = info;
            Load();
        }

        /// <summary>
        /// Requires _themeInfo.Folder and ShortName to be set; the database path is built only from
        /// these two values, not from _themePath.
        /// </summary>
        public void Load() {
            string thmPath = _themeInfo.ShortName + ".mdb";
            string thmbase = Path.Combine(_themeInfo.Folder, thmPath);
            _database = new LoaderMDB(thmbase);

            // Loads the "reg" table and passes the name field constant as the second argument to
            // LoaderMDB.
            this._regTable = _database.LoadDataTable(Theme.REG_TABLE_NAME, PLACENAMES_TABLE_FIELD_NAME);

            // _linesTable stays null when the database has no lines table, and then neither
            // GetLineShape nor GetAreaShape has any rows to read, and both return null.
            if (_database.HasTable(LINES_TABLE_NAME)) {
                this._linesTable = _database.LoadDataTable(LINES_TABLE_NAME);
            }
        }

        /// <summary>
        /// Passes the filter, grouping and ordering strings unchanged to the already opened theme
        /// database.
        /// </summary>
        public List<ListRegistration> LoadListRegistration(string iFilter, string groupBy, string orderBy) {
            return _database.LoadRegList(iFilter, groupBy, orderBy);
        }

        /// <summary>
        /// Returns null when no lines row has the given regid; otherwise the vertices follow the
        /// row order of the lines table.
        /// </summary>
        public LineShape GetLineShape(int regId) {
            LineShape shape = null;
            if (this._linesTable == null) {
                return shape;
            }
            // Field<int> and Field<double> cast the stored values, so regid must be stored as an
            // int and x and y as doubles, or the cast throws. The query is lazy.
            var points = (from r in this._linesTable.AsEnumerable() where r.Field<int>(Theme.REGTABLE_FIELD_REGID) == regId
                              select new Vertex() { X = r.Field<double>(Theme.REGTABLE_FIELD_X), Y = r.Field<double>(Theme.REGTABLE_FIELD_Y) });


            // ToList runs the query once to count the rows, and the LineShape constructor
            // enumerates it a second time.
            if (points.ToList().Count > 0) {
                shape = new LineShape(points);
            }
            
            return shape;
        }

        /// <summary>
        /// Uses the same lines rows as GetLineShape, but turns them into a single outer ring with
        /// no holes. Returns null when no rows match.
        /// </summary>
        public PolygonShape GetAreaShape(int regId) {
            PolygonShape shape = null;
            if (_linesTable == null) {
                return shape;
            }

            var points = (from r in _linesTable.AsEnumerable()
                          where r.Field<int>(Theme.REGTABLE_FIELD_REGID) == regId
                          select new Vertex() { X = r.Field<double>(Theme.REGTABLE_FIELD_X), Y = r.Field<double>(Theme.REGTABLE_FIELD_Y) });

            if (points.ToList().Count > 0) {
                var ring = new RingShape(points);
                shape = new PolygonShape(ring);
            }

            return shape;
        }
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
        private string GetThemePath() {
            return Path.Combine(this._themePath, this._themeInfo.ShortName);
        }

        /// <summary>
        /// Compares CoorLabel ignoring case: "U32_ED50" gives UTM32_ED50_SRS, "u32_wgs84" gives
        /// UTM32_WGS84_SRS, and null, empty or any other label such as "u33" gives defaultSrs.
        /// </summary>
        private int GuessSrsFromName(ThemeInfo info, int defaultSrs) {
            if (string.IsNullOrEmpty(info.CoorLabel)) return defaultSrs;
            else if (info.CoorLabel.Equals(UTM32_WGS84, StringComparison.CurrentCultureIgnoreCase)) return UTM32_WGS84_SRS;
            else if (info.CoorLabel.Equals(UTM32_ED50, StringComparison.CurrentCultureIgnoreCase)) return UTM32_ED50_SRS;
            else return defaultSrs;
        }

        private int srs;
        /// <summary>
        /// Gets SRID of theme.
        /// Tester oppgitt PROJ lik UTM32_ED50 eller UTM32_WGS84 og setter riktig SRS.
        /// </summary>
        public int SRS {
            get { return srs; }
            // Set only by the four-argument constructor; a theme built with the two-argument
            // constructor keeps 0.
            private set { srs = value; }
        }
    }
}
