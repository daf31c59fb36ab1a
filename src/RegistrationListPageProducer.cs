/*
 * Builds an HTML page from a theme template file and stores it in HTMLDoc. The constructor runs
 * the whole pipeline at once: it loads the template and expands its custom tags. It then applies
 * the onload change, expands virtual directories, escapes special characters and adds the CSS and
 * JavaScript block. HandleTag maps each tag name to an expansion method. Only LISTREGISTRATIONS
 * and THEMETITLE produce content. The other known tags either log a warning and return an empty
 * string, or throw NotImplementedException.
 */
using WELNEVEL.SystemEx.Extension.StringExtensions;

namespace WELNEVEL.LORRAVEX.Plugins.ThemesLib
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using NLog;

    public class RegistrationListPageProducer : CustomPageProducer
    {
        // tags
        public const string TAG_PARAM_FILTER = "FILTER";
        public const string TAG_PARAM_GROUPBY = "GROUPBY";
        public const string TAG_PARAM_ORDERBY = "ORDERBY";
        public const string TAG_PARAM_HEADFONT = "HEADFONT";
        public const string TAG_PARAM_FONT = "FONT";
        public const string TAG_PARAM_COLUMNS = "COLUMNS";
        public const string TAG_PARAM_PICTUREFIELD = "PICTUREFIELD";
        public const string TAG_PARAM_WIDTH = "WIDTH";

        /// <summary>
        /// DEFAULT_COLUMNS is used when COLUMNS is blank. DEFAULT_TABLE_WIDTH is used when WIDTH
        /// parses to 0. The two distances are widths of spacer cells, written as WIDTH attributes.
        /// </summary>
        public const int DEFAULT_COLUMNS = 2;
        public const int DEFAULT_TABLE_WIDTH = 630;
        public const int DISTANCE_BETWEEN_COLUMNS = 15;
        public const int DISTANCE_BETWEEN_PICTURES = 25;

        private string _templatePath;
        private bool _global;

        /// <summary>
        /// Path relative to the chosen theme folder. It is combined with that folder to find the
        /// template file, and it is also passed to RegistrationList.
        /// </summary>
        public string templatePath
        {
            get { return _templatePath; }
            set { _templatePath = value; }
        }

        /// <summary>
        /// When true, the template is read from GlobalThemeFolder and the tags that need a theme
        /// (THEMETITLE, LISTREGISTRATIONS) expand to empty strings.
        /// </summary>
        public bool global
        {
            get { return _global; }
            set { _global = value; }
        }

        /// <summary>
        /// Every field is assigned before HandleListRegistration runs, because the pipeline reads
        /// global, Theme and templatePath. The finished page is in HTMLDoc once the constructor
        /// returns, unless the template file is missing.
        /// </summary>
        public RegistrationListPageProducer(Theme theme, string path, int themeFileEncodingCode, bool global, CssType cssType, string baseThemeFolder)
        {
            CssTypeEnum = cssType;
            this.global = global;
            Theme = theme;
            templatePath = path;
            _baseDir = baseThemeFolder;
            HandleListRegistration(themeFileEncodingCode);
        }

        private void HandleListRegistration(int themeFileEncoding)
        {
            _logger.Trace("START");

            // load HTML files
            string templateFilePath;
            // A non-global producer needs a non-null Theme here, since its folder comes from
            // Theme.ThemeInfo.Folder.
            if (global)
            {
                templateFilePath = Path.Combine(GlobalThemeFolder, templatePath);
            }
            else
            {
                templateFilePath = Path.Combine(Theme.ThemeInfo.Folder, templatePath);
            }

            // A missing template returns quietly. HTMLDoc is then left unassigned by this class,
            // and no END trace is written.
            if (!File.Exists(templateFilePath))
                return;

            // The steps run in a fixed order: tags are expanded first, so the later steps work on
            // the text that the tag expansions produced.
            string template = LoadTextFile(templateFilePath, themeFileEncoding);
            template = HandleCustomTags(ref template);
            // hack on load tag
            template = HackOnLoadTag(ref template);
            // Expand any virtual directories.
            template = ExpandVirtualDirectories(template, global);
            // Escape special HTML characters before we do any replacements.
            template = ConvertSpecialCharactersToHTML(template);
            // Add CSS into any HTML file.
            HTMLDoc = AddCssAndJavascriptBlock(template);

            _logger.Trace("END");
        }

        /// <summary>
        /// Names are compared case-insensitively under the current culture, so "listregistrations"
        /// and "ListRegistrations" both match. Any name not listed here logs a warning and becomes
        /// an empty string, which removes the tag from the page.
        /// </summary>
        public override string HandleTag(string tagString, List<string> tagParams)
        {
            _logger.Trace("START");
            string result = null;
            if (tagString.Equals("SOUND", StringComparison.CurrentCultureIgnoreCase))
            {
                result = ExpandTagSound(tagParams);
            }
            else if (tagString.Equals("VIDEO", StringComparison.CurrentCultureIgnoreCase))
            {
                result = ExpandTagVideo(tagParams);
            }
            else if (tagString.Equals("GEOJUMP", StringComparison.CurrentCultureIgnoreCase))
            {
                result = ExpandTagGeoJump(tagParams);
            }

            // expand below tags for list registration
            else if (tagString.Equals("LISTREGISTRATIONS", StringComparison.CurrentCultureIgnoreCase))
            {
                result = ExpandTagListRegistrations(tagParams);
            }
            else if (tagString.Equals("IMAGEMAP", StringComparison.CurrentCultureIgnoreCase))
            {
                result = ExpandTagImageMap(tagParams);
            }
            else if (tagString.Equals("AUTOGEOJUMP", StringComparison.CurrentCultureIgnoreCase))
            {
                result = ExpandTagAutoGeoJump(tagParams);
            }
            else if (tagString.Equals("THEMETITLE", StringComparison.CurrentCultureIgnoreCase))
            {
                result = ExpandTagThemeTitle(tagParams);
            }
            else if (tagString.Equals("CREATELINEMARK", StringComparison.CurrentCultureIgnoreCase))
            {
                result = ExpandTagCreateLineMark(tagParams);
            }
            else if (tagString.Equals("CREATELINEMARKADD", StringComparison.CurrentCultureIgnoreCase))
            {
                result = ExpandTagCreateLineMarkAdd(tagParams);
            }
            else if (tagString.Equals("CREATEPOINTMARK", StringComparison.CurrentCultureIgnoreCase))
            {
                result = ExpandTagCreatePointMark(tagParams);
            }
            else if (tagString.Equals("ADDSELECTION", StringComparison.CurrentCultureIgnoreCase))
            {
                result = ExpandTagAddSelection(tagParams);
            }
            else if (tagString.Equals("RELOADWAYPOINTS", StringComparison.CurrentCultureIgnoreCase))
            {
                result = ExpandTagReloadWayPoints(tagParams);
            }
            else if (tagString.Equals("RELOADTHEME", StringComparison.CurrentCultureIgnoreCase))
            {
                result = ExpandTagReloadTheme(tagParams);
            }
            else if (tagString.Equals("NOHISTORY", StringComparison.CurrentCultureIgnoreCase))
            {
                result = ExpandTagNoHistory(tagParams);
            }
            else if (tagString.Equals("FINDROUTE", StringComparison.CurrentCultureIgnoreCase))
            {
                result = ExpandTagFindRoute(tagParams);
            }
            else if (tagString.Equals("FROMDATABASE", StringComparison.CurrentCultureIgnoreCase))
            {
                result = ExpandTagFromDatabase(tagParams);
            }
            else
            {
                _logger.Warn(string.Format("Unsupported tag: {0}, paramaters: {1}", tagString, tagParams.ToString()));
                result = "";
            }
            _logger.Trace("END");
            return result;
        }

        /// <summary>
        /// Rebuilds the source text of a tag, putting a space and double quotes around each
        /// parameter. For example, tag X with parameters a and b gives &lt;#X "a" "b"&gt;.
        /// </summary>
        private string OriginalTag(string tagString, List<String> tagParams)
        {
            _logger.Trace("START");
            string result = "<#" + tagString;
            for (int i = 0; i < tagParams.Count; i++)
            {
                result = result + " \"" + tagParams[i] + '"';
            }
            result = result + '>';
            _logger.Trace("END");
            return result;
        }

        /// <summary>
        /// This and the similar stubs below log a warning and return an empty string, so the tag
        /// disappears from the output instead of stopping the page.
        /// </summary>
        private string ExpandTagFromDatabase(List<string> tagParams)
        {
            _logger.Warn("Tag FROMDATABASE is not implemented");
            return "";
        }

        private string ExpandTagFindRoute(List<string> tagParams)
        {
            _logger.Warn("Tag FINDROUTE is not implemented");
            return "";
        }

        /// <summary>
        /// Unlike most stubs, this one throws, so the exception leaves HandleTag.
        /// </summary>
        private string ExpandTagNoHistory(List<string> tagParams)
        {
            throw new NotImplementedException("Tag NOHISTORY is not implemented");
        }

        private string ExpandTagReloadTheme(List<string> tagParams)
        {
            _logger.Warn("Tag RELOADTHEME is not implemented");
            return "";
        }

        private string ExpandTagReloadWayPoints(List<string> tagParams)
        {
            _logger.Warn("Tag RELOADWAYPOINTS is not implemented");
            return "";
        }

        private string ExpandTagAddSelection(List<string> tagParams)
        {
            _logger.Warn("Tag ADDSELECTION is not implemented");
            return "";
        }

        private string ExpandTagCreatePointMark(List<string> tagParams)
        {
            _logger.Warn("Tag CREATEPOINTMARK is not implemented");
            return "";
        }

        private string ExpandTagCreateLineMarkAdd(List<string> tagParams)
        {
            _logger.Warn("Tag CREATELINEMARKADD is not implemented");
            return "";
        }

        private string ExpandTagCreateLineMark(List<string> tagParams)
        {
            _logger.Warn("Tag CREATELINEMARK is not implemented");
            return "";
        }

        private string ExpandTagThemeTitle(List<string> tagParams)
        {
            _logger.Trace("START");
            string result = "";
            // The title appears only for a theme-specific page with a Theme. It is HTML-escaped,
            // and in every other case it is an empty string.
            if (Theme != null && global == false)
            {
                result = ConvertSpecialCharactersToHTML(Theme.ThemeInfo.Title);
            }
            _logger.Trace("END");
            return result;
        }

        private string ExpandTagAutoGeoJump(List<string> tagParams)
        {
            // Throws like the NOHISTORY stub rather than returning an empty string.
            throw new NotImplementedException("Tag AUTOGEOJUMP is not implemented");
        }

        private string ExpandTagImageMap(List<string> tagParams)
        {
            _logger.Warn("Tag IMAGEMAP is not implemented");
            return "";
        }

        private string ExpandTagGeoJump(List<string> tagParams)
        {
            _logger.Warn("Tag GEOJUMP is not implemented");
            return "";
        }

        private string ExpandTagVideo(List<string> tagParams)
        {
            _logger.Warn("Tag VIDEO is not implemented");
            return "";
        }

        private string ExpandTagSound(List<string> tagParams)
        {
            _logger.Warn("Tag SOUND is not implemented");
            return "";
        }


        private string ExpandTagListRegistrations(List<string> tagParams)
        {
            string result = "";
            var filter = GetTagParam(tagParams, TAG_PARAM_FILTER);
            // Every '!' in the filter becomes a double quote, for example a!b! becomes a"b". This
            // lets a filter carry quotes inside a tag whose parameters are themselves written in
            // double quotes.
            if (filter.Contains("!"))
            {
                filter = filter.Replace('!', '"');
            }

            var groupby = GetTagParam(tagParams, TAG_PARAM_GROUPBY);
            var orderby = GetTagParam(tagParams, TAG_PARAM_ORDERBY);
            var headFont = GetTagParam(tagParams, TAG_PARAM_HEADFONT);
            var font = GetTagParam(tagParams, TAG_PARAM_FONT);
            var columns = GetTagParam(tagParams, TAG_PARAM_COLUMNS);
            var pictureField = GetTagParam(tagParams, TAG_PARAM_PICTUREFIELD);
            var width = GetTagParam(tagParams, TAG_PARAM_WIDTH);

            // COLUMNS is later read with int.Parse, which throws on text that is not a number. A
            // blank value is replaced with "2" first.
            if (string.IsNullOrWhiteSpace(columns))
            {
                columns = DEFAULT_COLUMNS.ToString();
            }

            // The layouts are tried in order: a PICTUREFIELD value selects the picture grid even
            // if GROUPBY is also set, then GROUPBY selects grouped lists, and otherwise a plain
            // table is used. Without a Theme, or on a global page, the result is an empty string.
            if (Theme != null && global == false)
            {
                var registrationList = new RegistrationList(Theme, templatePath);
                registrationList.LoadRegistration(filter, groupby, orderby);

                if (string.IsNullOrWhiteSpace(pictureField) == false)
                {
                    result = PictureFormatRegistrations(registrationList, int.Parse(columns), pictureField);
                }
                else if (string.IsNullOrWhiteSpace(groupby) == false)
                {
                    result = GroupFormatRegistrations(registrationList, headFont, font);
                }
                else
                {
                    result = TableFormatRegistrations(registrationList, int.Parse(columns),width.ParseInt(0));
                }
            }
            return result;
        }

        private string TableFormatRegistrations(RegistrationList registrationList, int columns, int tableWidth)
        {
            string result = "";
            if (tableWidth == 0)
            {
                tableWidth = DEFAULT_TABLE_WIDTH;
            }
            // Because of operator precedence the code subtracts DISTANCE_BETWEEN_COLUMNS * columns
            // - 1, and integer division rounds down. With 630 and 2 columns: 630 - 29 = 601, and
            // 601 / 2 = 300.
            int columnWidth = (tableWidth - (DISTANCE_BETWEEN_COLUMNS * columns - 1)) / columns;
            result = string.Format("<TABLE WIDTH=\"{0}\" BORDER=\"0\" CELLSPACING=\"0\" CELLPADDING=\"0\" ><TR>", tableWidth);

            // Rounds the row count up: 5 items in 2 columns give 2 full rows plus a remainder of
            // 1, so 3 rows.
            int rows = registrationList.RegistrationItems.Count / columns;
            if (registrationList.RegistrationItems.Count % columns > 0)
            {
                rows++;
            }

            string tr;
            // Walks all rows * columns cells in row order. Here "column" counts cells, and a new
            // row starts every columns cells.
            for (int column = 0; column < rows * columns; column++)
            {
                if (column != 0 && column % columns == 0)
                {
                    tr = "</TR><TR>";
                }
                else
                {
                    tr = "";
                }
                // Maps the cell to an item so that the list fills down the first column before the
                // next one. For 5 items, 3 rows and 2 columns, cells 0 to 5 get items 0, 3, 1, 4,
                // 2 and 5; item 5 does not exist, so that cell is blank.
                int index = rows * (column % columns) + column / columns;
                if (index < registrationList.RegistrationItems.Count)
                {
                    ListRegistration registration = registrationList.RegistrationItems[index];
                    // Each item gives a link cell followed by a spacer cell, so a spacer also
                    // follows the last column of a row.
                    tr = tr + string.Format("<TD WIDTH={0} VALIGN=\"TOP\"><A HREF=\"{1}\">{2}</A></TD>", columnWidth, UrlOfReg(registration.RegId, true), ConvertSpecialCharactersToHTML(registration.Name));
                    tr = tr + string.Format("<TD WIDTH=\"{0}\">&nbsp;</TD>", DISTANCE_BETWEEN_COLUMNS);
                    result = result + tr;
                }
                else
                {
                    // Empty cells with the same widths pad the last column so every row has the
                    // same number of cells.
                    result = result + tr + string.Format("<TD WIDTH={0}>&nbsp;</TD><TD WIDTH=\"{1}\">&nbsp;</TD>", columnWidth, DISTANCE_BETWEEN_COLUMNS);
                }
            }
            result = result + "</TR></TABLE>";

            return result;
        }

        /// <summary>
        /// Writes a bold group heading before the first item and whenever an item's Group differs
        /// from the previous one. Groups A, A, B, A therefore give three headings, so items should
        /// arrive with equal groups next to each other. The string comparison is case-sensitive.
        /// </summary>
        private string GroupFormatRegistrations(RegistrationList registrationList, string headFont, string font)
        {
            string result = "";
            for (int index = 0; index < registrationList.RegistrationItems.Count; index++)
            {
                ListRegistration registration = registrationList.RegistrationItems[index];
                if (index == 0 || registration.Group != registrationList.RegistrationItems[index - 1].Group)
                {
                    result = result + "<P>" + FontFormat(headFont, "<B>" + ConvertSpecialCharactersToHTML(registration.Group) + "</B>") + "<BR>";
                }
                result = result + FontFormat(font, string.Format("<A HREF=\"{0}\">{1}</A>", UrlOfReg(registration.RegId, true), ConvertSpecialCharactersToHTML(registration.Name))) + "<BR>";
            }

            return result;
        }

        /// <summary>
        /// The text inside a FONT tag with the given attributes, or the text alone when there are none.
        /// </summary>
        private static string FontFormat(string font, string text)
        {
            if (string.IsNullOrWhiteSpace(font))
            {
                return text;
            }
            // The font text is put in the tag unchanged as attributes: "COLOR=red" and "x" give
            // <FONT COLOR=red>x</FONT>.
            return string.Format("<FONT {0}>{1}</FONT>", font, text);
        }

        /// <summary>
        /// Fills rows from left to right and starts a new row every columns items. A spacer cell
        /// goes between pictures in a row but not before the first one. The last row is not padded.
        /// </summary>
        private string PictureFormatRegistrations(RegistrationList registrationList, int columns, string pictureField)
        {
            string result = "<TABLE BORDER=\"0\" CELLSPACING=\"0\" CELLPADDING=\"0\" ><TR>";
            for (int index = 0; index < registrationList.RegistrationItems.Count; index++)
            {
                ListRegistration registration = registrationList.RegistrationItems[index];
                if (index != 0 && index % columns == 0)
                {
                    result = result + "</TR><TR>";
                }
                else if (index != 0)
                {
                    result = result + string.Format("<TD WIDTH=\"{0}\">&nbsp;</TD>", DISTANCE_BETWEEN_PICTURES);
                }
                // Builds a Registration for each item to read the picture field, and puts the
                // value into SRC without escaping, while the name below is escaped.
                string picture = new Registration(Theme.RegTable, registration.RegId, Theme).FieldByName(pictureField);
                result = result + string.Format("<TD VALIGN=\"TOP\" ALIGN=\"CENTER\"><A HREF=\"{0}\"><IMG BORDER=0 SRC=\"{1}\"></A><BR>{2}</TD>",
                    UrlOfReg(registration.RegId, true), picture, ConvertSpecialCharactersToHTML(registration.Name));
            }
            result = result + "</TR></TABLE>";

            return result;
        }

        /// <summary>
        /// Static, so one logger is shared by all instances of this class.
        /// </summary>
        private static Logger _logger = LogManager.GetCurrentClassLogger();
    }
}
