using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace WELNEVEL.LORRAVEX.Plugins.ThemesLib
{
    /// <summary>
    /// Abstract because the meaning of each custom tag is left to the subclass through HandleTag;
    /// all other rewriting is shared here.
    /// </summary>
    public abstract class CustomPageProducer
    {
        public const int DEFAULT_THEME_FILE_ENCODING_CODE = 28591;
        public const string TEMPLATE_EXT = ".TPL";
        public const string VBS_EXT = ".VBS";
        /// <summary>
        /// The placeholders are theme, document and a bare true or false, so the third argument
        /// reaches the script as a boolean, not a quoted string.
        /// </summary>
        private const string JAVASCRIPT_BROWSE_DOCUMENT = "javascript:window.external.InvokeFromJSBrowseDocument('{0}','{1}', {2})";
        private const string JAVASCRIPT_SHELLOPEN = "javascript:window.external.InvokeFromJSShellOpen('{0}')";
        private const string JAVASCRIPT_GEO = "javascript:window.external.InvokeFromJSGeo('{0}')";
        /// <summary>
        /// Both prefixes are searched ignoring case, unlike the folder prefixes in
        /// ExpandVirtualDirectories, which are replaced with exact case.
        /// </summary>
        private const string BROWSE_START = "browse://";
        private const string SHELLOPEN_START = "shellopen:";
        private const string BROWSE_TYPE_DOCUMENT = "Document";
        private const string BROWSE_TYPE_THEME = "Theme";
        public const string CSS_STYLE = "<style type=\"text/css\">\nimg {border/style: none}\na:link{color: blue}\na:visited{color: blue}\na:active{color: blue}</style>";
        public const string CSS_STYLE_DARK = "<style type=\"text/css\">\nbody {background-color: grey}</style>";
        /// <summary>
        /// Defines the function whose name JAVASCRIPT_FUNCTION_SET_LOCATION_HASH holds, so the two
        /// must be kept in step.
        /// </summary>
        public const string JAVASCRIPT_BLOCK = "<script type=\"text/javascript\" language=\"javascript\">function setLocationHash(pozition) { window.location.hash = pozition; }</script>";
        public const string JAVASCRIPT_FUNCTION_SET_LOCATION_HASH = "setLocationHash";
        /// <summary>
        /// Root of every virtual folder below; Path.Combine throws ArgumentNullException if it is
        /// still null when a folder property is read.
        /// </summary>
        protected string _baseDir;
        private LoaderMDB _globalDatabase;
        private Theme theme;
        private CssType cssType;
        private string htmlDoc;

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        public string GuiBasicsFolder
        {
            get { return Path.Combine(_baseDir, Theme.GUIBASIC_DIR); }
        }

        public string GuiMediaFolder
        {
            get { return Path.Combine(_baseDir, Theme.GUIMEDIA_DIR); }
        }

        public string ScriptsFolder
        {
            get { return Path.Combine(_baseDir, Theme.SCRIPTS_DIR); }
        }

        public string UserIconFolder
        {
            get { return Path.Combine(_baseDir, Theme.USERICON_DIR); }
        }

        public string GlobalThemeFolder
        {
            get { return Path.Combine(_baseDir, Theme.GLOBAL_THEME_DIR); }
        }

        /// <summary>
        /// Created on first read from gtheme\GTHEME.MDB and then cached, so a later change to
        /// _baseDir does not move it.
        /// </summary>
        public LoaderMDB GlobalDatabase
        {
            get
            {
                if (_globalDatabase == null)
                {
                    string globalDBPath = Path.Combine(GlobalThemeFolder, Theme.GLOBAL_THEME_MDA);
                    this._globalDatabase = new LoaderMDB(globalDBPath);
                }

                return _globalDatabase;
            }
        }

        public Theme Theme
        {
            get { return theme; }
            set { this.theme = value; }
        }

        public CssType CssTypeEnum
        {
            get { return this.cssType; }
            set { this.cssType = value; }
        }

        public string HTMLDoc
        {
            get { return this.htmlDoc; }
            set { this.htmlDoc = value; }
        }
        
        /// <summary>
        /// Characters above 127 become decimal character references and ASCII passes through, e.g.
        /// "Ø1" becomes "&amp;#216;1". Null, empty or whitespace-only input yields an empty string,
        /// so a text of only spaces is not kept.
        /// </summary>
        public static string ConvertSpecialCharactersToHTML(string text)
        {
            _logger.Trace("START");
            StringBuilder htmlEncodedText = new StringBuilder();

            if (!string.IsNullOrWhiteSpace(text))
            {
                foreach (char c in text.ToCharArray())
                {
                    if (c > 127)
                    {
                        int charCode = c;
                        // One code point is mapped to a different code before encoding; every
                        // other non-ASCII character keeps its own code.
                        if (c == 314)
                        {
                            charCode = 229;
                        }
                        htmlEncodedText.Append(string.Format("&#{0};", charCode));
                    }
                    else
                    {
                        htmlEncodedText.Append(c);
                    }
                }
            }

            _logger.Trace("END");
            return htmlEncodedText.ToString();
        }

        /// <summary>
        /// Reads the whole file at once with the given code page number; a missing file or an
        /// unknown code page throws to the caller.
        /// </summary>
        protected string LoadTextFile(string FileName, int fileEncodingCode)
        {
            _logger.Trace("START");
            string str_text = System.IO.File.ReadAllText(FileName, Encoding.GetEncoding(fileEncodingCode));
            _logger.Trace("END");
            return str_text;
        }

        /// <summary>
        /// Receives the tag name (the text after "&lt;#" up to the first space or '&gt;') and its
        /// raw parameter strings, and returns the text that replaces the whole tag. The result is
        /// scanned again, so any "&lt;#" in it is treated as a new tag; a tag given back unchanged
        /// stays in the page and the scan goes on after it.
        /// </summary>
        public abstract string HandleTag(string tagString, List<string> tagParams);

        /// <summary>
        /// Text is only read and the expanded copy is returned. Each pass searches from the start
        /// of the last replacement, or past a tag given back unchanged, so tags are resolved left
        /// to right, one per pass, until none remain.
        /// </summary>
        protected virtual string HandleCustomTags(ref string Text)
        {
            _logger.Trace("START");

            int TagBegin = 0;
            int TagEnd = 0;
            string tagString;
            List<string> TagParams;
            string theTextWithResolvedTags = Text;

            while (FindCustomTag(ref theTextWithResolvedTags, ref TagBegin, ref TagEnd, out tagString, out TagParams))
            {
                string strReplace = HandleTag(tagString, TagParams);
                string tag = theTextWithResolvedTags.Substring(TagBegin, TagEnd - TagBegin);
                // Example: in "a<#X p=1>b" TagBegin is 1 and TagEnd is 9, so Remove(1, 8) drops
                // "<#X p=1>" and the replacement is inserted at index 1.
                theTextWithResolvedTags = theTextWithResolvedTags.Remove(TagBegin, (TagEnd - TagBegin));
                theTextWithResolvedTags = theTextWithResolvedTags.Insert(TagBegin, strReplace);
                if (strReplace == tag)
                {
                    TagBegin = TagEnd;
                }
            }

            string strOut = theTextWithResolvedTags;

            _logger.Trace("END");
            return strOut;
        }

        /// <summary>
        /// Returns false with null outputs when no "&lt;#" remains from TagBegin on. Otherwise it
        /// sets the bounds to cover "&lt;#" through the closing '&gt;' and parses the tag. Exceptions from
        /// EndOfCustomTagPos propagate and stop HandleCustomTags for the whole page.
        /// </summary>
        protected bool FindCustomTag(ref string HTML, ref int TagBegin, ref int TagEnd, out string tagString, out List<string> tagParams)
        {
            _logger.Trace("START");

            TagBegin = HTML.IndexOf("<#", TagBegin);
            if (TagBegin == -1)
            {
                tagString = null;
                tagParams = null;
                return false;
            }

            TagEnd = EndOfCustomTagPos(ref HTML, ref TagBegin);
            string s_tag = HTML.Substring(TagBegin, TagEnd - TagBegin);
            ConvertTagToTagParams(s_tag, out tagString, out tagParams);

            _logger.Trace("END");
            return true;
        }

        /// <summary>
        /// Scans forward from the character after the opening '&lt;' and returns the index just
        /// past the first '&gt;'. A '&lt;' met first, or reaching the end, throws, so tag
        /// parameters can never contain '&lt;' or '&gt;', even inside quotes.
        /// </summary>
        protected int EndOfCustomTagPos(ref string HTML, ref int TagStart)
        {
            _logger.Trace("START");

            int iEndPos = 0;

            for (int i = TagStart + 1; i < HTML.Length; i++)
            {
                if (HTML[i].Equals('<'))
                {
                    throw new Exception("tag has a new \"<\" before \">\".");
                }

                if (HTML[i].Equals('>'))
                {
                    iEndPos = i + 1;
                    return iEndPos;
                }
            }

            throw new Exception("HIDEONNULL tag missing \">\".");
        }

        public string ExpandVirtualDirectories(string text, bool global)
        {
            _logger.Trace("START");
            // Runs first so that the corrected hdtheme:\ path is then expanded by the theme
            // replacement below.
            text = FixedThemeIcon(text);

            if (this.Theme != null && !global)
            {
                text = text.Replace(@"hdtheme:\", "file://localhost/" + this.Theme.ThemeInfo.Folder + @"\");
                text = text.Replace(@"script:\", "file://localhost/" + this.Theme.ThemeInfo.Folder + @"\");
            }

            text = text.Replace(@"guibasics:\", "file://localhost/" + GuiBasicsFolder + @"\");
            text = text.Replace(@"guimedia:\", "file://localhost/" + GuiMediaFolder + @"\");
            text = text.Replace(@"scripts:\", "file://localhost/" + ScriptsFolder + @"\");
            // Must run before gtheme:\ is expanded, because CreateJavascriptFromBrowseUrl reads a
            // gtheme:\ prefix on a Document value to set the global flag, and that prefix would be
            // gone afterwards.
            text = ReplaceBrowse(text);
            text = text.Replace(@"gtheme:\", "file://localhost/" + GlobalThemeFolder + @"\");
            text = ReplaceShellOpen(text);
            text = HackImageRendering(text);
            text = ReplaceHttp(text);
            text = ReplaceGeo(text);

            _logger.Trace("END");
            return text;
        }

        /// <summary>
        /// Builds "&lt;head&gt;" followed by the shared styles, a newline, the location-hash script
        /// and, for the dark type, the grey background style. Only the first literal "&lt;head&gt;"
        /// (any case, no attributes) is replaced. A page without one gets the whole block,
        /// including its own "&lt;head&gt;", prepended.
        /// </summary>
        protected string AddCssAndJavascriptBlock(string text)
        {
            _logger.Trace("START");
            string result = "";

            StringBuilder cssBuilder = new StringBuilder("<head>")
                .Append(CSS_STYLE)
                .AppendLine()
                .Append(JAVASCRIPT_BLOCK);

            string cssAddDark = CSS_STYLE_DARK;
            switch (this.CssTypeEnum)
            {
                case CssType.dark:
                    cssBuilder.Append(cssAddDark);
                    break;
                default:
                    break;
            }

            string pattern = @"<head>";
            Regex reg = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
            Match mat = reg.Match(text);

            if (mat.Success)
            {
                result = reg.Replace(text, cssBuilder.ToString(), 1);
            }
            else
            {
                result = cssBuilder.ToString() + text;
            }

            _logger.Trace("END");
            return result;
        }

        /// <summary>
        /// Parameters are "name=value" strings. The first one whose name matches, ignoring case,
        /// wins, and everything after its first '=' is kept, so "url=a=b" yields "a=b". A name that
        /// is not found yields an empty string.
        /// </summary>
        protected string GetTagParam(List<string> tagParams, string tagParamName)
        {
            _logger.Trace("START");
            string result = "";
            for (int i = 0; i < tagParams.Count; i++)
            {
                string[] tagSplit = tagParams[i].Split('=');
                string tagParamNamePart = tagSplit[0];
                if (tagParamNamePart.Equals(tagParamName, System.StringComparison.CurrentCultureIgnoreCase))
                {
                    result = tagSplit.Length > 1 ? tagSplit[1] : "";
                    if (tagSplit.Length > 2)
                    {
                        for (int j = 2; j < tagSplit.Length; j++)
                        {
                            result = result + "=" + tagSplit[j];
                        }
                    }

                    break;
                }
            }
            _logger.Trace("START");
            return result;
        }

        /// <summary>
        /// Removes every literal "preloadImages();" from a copy of the text; Text itself is not
        /// changed.
        /// </summary>
        protected string HackOnLoadTag(ref string Text)
        {
            _logger.Trace("START");
            string s = Text.Replace("preloadImages();", "");
            _logger.Trace("END");
            return s;
        }

        /// <summary>
        /// Example: regId 42 gives "javascript:window.external.InvokeFromJSBrowseReg(42);".
        /// </summary>
        protected string UrlOfReg(int regId, bool ro)
        {
            return string.Format("javascript:window.external.InvokeFromJSBrowseReg({0});", regId);
        }

        /// <summary>
        /// The tag name is read from index 2 (past "&lt;#") up to the first space or '&gt;'.
        /// Parameters are scanned from the first space up to, but not including, the final '&gt;'.
        /// Unquoted ones end at a space, while one that starts with '"' runs to the next '"' with
        /// the quotes dropped, so it may hold spaces. Example: "&lt;#LINK "doc=a b.htm" x=1&gt;"
        /// gives the name "LINK" and the parameters "doc=a b.htm" and "x=1".
        /// </summary>
        private void ConvertTagToTagParams(string tag, out string tagString, out List<string> TagParams)
        {
            _logger.Trace("START");

            TagParams = new List<string>();
            tagString = "";

            string tagParam = "";

            int argPos = tag.IndexOf(' ');
            bool haveTagParam = false;
            char tagParamDelimiter = ' ';

            tag = tag.Trim();

            for (int i = 2; i < tag.Length; i++)
            {
                if (tag[i] == tagParamDelimiter || tag[i] == '>')
                {
                    break;
                }
                tagString += tag[i];
            }

            if (tag.Contains(' '))
            {
                for (int i = argPos; i < tag.Length - 1; i++)
                {
                    if (haveTagParam)
                    {
                        if (tag[i] == tagParamDelimiter)
                        {
                            TagParams.Add(tagParam);
                            haveTagParam = false;
                        }
                        else
                        {
                            // A quote inside an unquoted parameter is kept as a plain character,
                            // since only a parameter's first character picks its delimiter.
                            tagParam += tag[i];
                        }
                    }
                    else
                    {
                        if (tag[i] == ' ')
                        {
                            haveTagParam = false;
                        }
                        else if (tag[i] == '\"')
                        {
                            haveTagParam = true;
                            tagParamDelimiter = '\"';
                            tagParam = "";
                        }
                        else
                        {
                            haveTagParam = true;
                            tagParamDelimiter = ' ';
                            tagParam = tag[i].ToString();
                        }
                    }
                }

                // The last parameter reaches the end of the scan without a delimiter, so it is
                // added here.
                if (haveTagParam)
                {
                    TagParams.Add(tagParam);
                }
            }

            _logger.Trace("END");
        }

        /// <summary>
        /// Rewrites hdtheme:\icon\theme.bmp to hdtheme:\theme.bmp, ignoring case, so a page that
        /// points into the icon subfolder gets the image from the theme folder itself.
        /// </summary>
        protected string FixedThemeIcon(string text)
        {
            _logger.Trace("START");
            text = Regex.Replace(text, @"hdtheme:\\icon\\theme.bmp", @"hdtheme:\theme.bmp", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
            _logger.Trace("END");
            return text;
        }

        protected string ReplaceGeo(string text)
        {
            _logger.Trace("START");
            text = Regex.Replace(
                text,
                "href=\"geo://[^\"]*\"",
                new MatchEvaluator(GeoMatchEvaluator),
                RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
            _logger.Trace("END");
            return text;
        }

        private string GeoMatchEvaluator(Match m)
        {
            _logger.Trace("START");

            string str_url = m.ToString();
            string url = str_url.Substring("href=\"geo://".Length, str_url.Length - "href=\"geo://".Length - 1);
            str_url = string.Format("href=\"javascript:window.external.InvokeFromJSGeo('{0}')\"", url);

            _logger.Trace("END");
            return str_url;
        }

        protected string ReplaceHttp(string text)
        {
            _logger.Trace("START");
            text = Regex.Replace(text, "href=\"http://", " target=\"_blank\" href=\"http://", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
            text = Regex.Replace(text, "href=http://", " target=\"_blank\" href=http://", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
            _logger.Trace("END");
            return text;
        }

        /// <summary>
        /// Drops whitespace between a tag end and the following &lt;/TD&gt;, ignoring case, and
        /// writes the closing tag in upper case, e.g. "&lt;img&gt;\n &lt;/td&gt;" becomes
        /// "&lt;img&gt;&lt;/TD&gt;".
        /// </summary>
        protected string HackImageRendering(string text)
        {
            _logger.Trace("START");
            text = Regex.Replace(text, @">\s+</TD>", "></TD>", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
            _logger.Trace("END");
            return text;
        }

        /// <summary>
        /// The link text runs from the prefix to the next double quote, so links must sit in
        /// double-quoted attributes. Replace swaps every identical copy of that link at once. The
        /// search then resumes after the inserted script so that its text is not rescanned.
        /// </summary>
        protected string ReplaceShellOpen(string text)
        {
            _logger.Trace("START");
            int base_start = 0;
            int index = 0;

            while (text.IndexOf(SHELLOPEN_START, base_start, System.StringComparison.CurrentCultureIgnoreCase) > 0)
            {
                index = text.IndexOf(SHELLOPEN_START, base_start, System.StringComparison.CurrentCultureIgnoreCase);
                int endOfSearch = text.IndexOf("\"", index);    // Finder første endningsanførselstegn efter den start fundet ovenfor
                string strUrl = text.Substring(index, endOfSearch - index);
                string strJS = CreateJavascriptFromOpenshellUrl(strUrl);
                text = text.Replace(strUrl, strJS);       // Erstatter url med den nye javascriptkode
                base_start = index + strJS.Length;    //  Hvis der var flere urler, at søge i, vil den forsætte i den nye javascriptkode
            }

            _logger.Trace("END");
            return text;
        }

        protected string CreateJavascriptFromOpenshellUrl(string url)
        {
            _logger.Trace("START");

            string strJavascript = "";

            int begin = SHELLOPEN_START.Length;
            string urlSlash3 = "shellopen://";
            if (url.IndexOf(urlSlash3, System.StringComparison.CurrentCultureIgnoreCase) > -1)
            {
                begin += 2;
            }
            string toGo = url.Substring(begin, url.Length - begin).Trim();
            toGo = toGo.Replace('\\', '/');

            strJavascript = string.Format(JAVASCRIPT_SHELLOPEN, toGo);

            _logger.Trace("END");
            return strJavascript;
        }

        protected string ReplaceBrowse(string text)
        {
            _logger.Trace("START");
            int base_start = 0;
            int index = 0;
            while (text.IndexOf(BROWSE_START, base_start, System.StringComparison.CurrentCultureIgnoreCase) > 0)
            {
                index = text.IndexOf(BROWSE_START, base_start, System.StringComparison.CurrentCultureIgnoreCase);
                int endOfSearch = text.IndexOf("\"", index);    // Finder første slut-"  efter den start vi fandt ovenfor
                string strUrl = text.Substring(index, endOfSearch - index);
                string strJS = CreateJavascriptFromBrowseUrl(strUrl);
                // Doubles the backslashes so that a path such as a\b.htm survives inside the
                // single-quoted script string as a\b.htm rather than being read as an escape.
                strJS = strJS.Replace(@"\", @"\\");
                text = text.Replace(strUrl, strJS);       // Erstatter url med den nye javascriptkode
                base_start = index + strJS.Length;    //  Hvis der var flere urler, at søge i, vil den forsætte i den nye javascriptkode
            }
            _logger.Trace("END");
            return text;
        }

        protected string CreateJavascriptFromBrowseUrl(string url)
        {
            _logger.Trace("START");
            string strJavascript = "";
            bool global = false;
            string document = "";
            string theme = "";
            string regId = "";
            bool hasReg = false;
            string toGo = url.Substring(BROWSE_START.Length, url.Length - BROWSE_START.Length).Trim();

            string[] parts = toGo.Split('|');
            foreach (string part in parts)
            {
                string s = part;
                string[] splitStr = s.Split('=');
                if (splitStr.Length == 2)
                {
                    if (splitStr[0].Trim().Equals(BROWSE_TYPE_DOCUMENT, System.StringComparison.CurrentCultureIgnoreCase))
                    {
                        document = splitStr[1].Trim();
                        // The gtheme:\ prefix is matched with exact case here and marks the
                        // document as global; it is stripped before the name is passed on.
                        if (document.StartsWith(@"gtheme:\"))
                        {
                            global = true;
                            document = document.Substring(@"gtheme:\".Length);
                        }
                    }
                    else if (splitStr[0].Trim().Equals(BROWSE_TYPE_THEME, System.StringComparison.CurrentCultureIgnoreCase))
                    {
                        theme = splitStr[1].Trim();
                    }
                    else if (splitStr[0].Trim().Equals("RegId", System.StringComparison.CurrentCultureIgnoreCase))
                    {
                        regId = splitStr[1].Trim();
                        hasReg = true;
                    }
                    else
                    {
                        _logger.Warn("Unimplemented browse string type: {0} tag: {1}", splitStr[0].Trim(), url);
                    }
                }
                else
                {
                    _logger.Warn(string.Format("Unimplemented browse string: {0}", url));
                    return url;
                }
            }

            if (hasReg)
            {
                int reg_id;
                if (int.TryParse(regId, out reg_id))
                {
                    strJavascript = UrlOfReg(reg_id, false);
                }
            }
            else
            {
                strJavascript = string.Format(CustomPageProducer.JAVASCRIPT_BROWSE_DOCUMENT, theme, document, global ? "true" : "false");
            }

            _logger.Trace("END");
            return strJavascript;
        }
    }
}
