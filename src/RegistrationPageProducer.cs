/*
 * Builds one registration's HTML page while the producer is being constructed, and stores it in
 * HTMLDoc. If the template path contains the template extension, the file is loaded from the theme
 * folder. It then goes through these steps in order: HIDEONNULL block removal, custom tag
 * expansion, virtual directory expansion, head and onload patches, special character conversion,
 * and a CSS/JavaScript block. A template ending in havne.vbs instead reloads the registration
 * joined with its Havneliste row. It then builds a fixed page of photos, text fields and yes/no
 * feature icons. The Registration property is the shared state that every tag expansion and field
 * insertion reads values from.
 */
using System;
using System.IO;
using System.Data;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using WELNEVEL.SystemEx;
using WELNEVEL.SystemEx.Localization;
using NLog;

namespace WELNEVEL.LORRAVEX.Plugins.ThemesLib
{
    /// <summary>
    /// Overrides HandleTag so that REG-prefixed tags are expanded from the current registration's
    /// fields; any other tag name is written back as tag text.
    /// </summary>
    public class RegistrationPageProducer : CustomPageProducer
    {

        //<HIDEONNULL FIELD=”havnavn”></hideonnull> 

        #region Member variables
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The end tag is found with a case-insensitive search, but the begin tag is found with a
        /// case-sensitive search. The begin constant has no '&gt;' because the tag carries
        /// parameters before it.
        /// </summary>
        private const string HIDEONNULL_END_TAG = "</HIDEONNULL>";
        private const string HIDEONNULL_BEGIN_TAG = "<HIDEONNULL";
        /// <summary>
        /// Parameter names read from a tag's parameter list. FIELD may hold a "Table.Field" name,
        /// which SplitTableAndField separates; KEYFIELD is then needed to look up the extern row.
        /// </summary>
        private const string TAG_PARAM_FIELD = "FIELD";
        private const string TAG_PARAM_FORMATFLOAT = "FORMATFLOAT";
        private const string TAG_PARAM_KEYFIELD = "KEYFIELD";
        private const string TAG_PARAM_PLAINTEXT = "PLAINTEXT";
        private const string TAG_PARAM_HTML = "HTML";
        private const string TAG_PARAM_NAME = "NAME";
        private const string TAG_PARAM_MAP1 = "MAP1";
        private const string TAG_PARAM_MAP2 = "MAP2";
        /// <summary>
        /// Colours used by HandleHavnePage: the light one for the header and side column
        /// backgrounds, the dark one for text and links.
        /// </summary>
        private const string LIGHT_BLUE = "#b8d8e0";
        private const string DARK_BLUE = "#000040";
        /// <summary>
        /// Assigned by HandleHavnePage from CreateFeatureIcons before InsertFeatureIcons indexes
        /// into it; it stays null on template pages.
        /// </summary>
        private List<HavneFeatureIcon> aFeatureIcons;
        private Registration reg;
        #endregion Member variables

        #region Properties
        /// <summary>
        /// Replaced for havne pages by a Registration built from the joined query, so every later
        /// FieldByName call can see the Havneliste columns as well.
        /// </summary>
        public Registration Registration
        {
            get { return this.reg; }
            protected set
            {
                this.reg = value;
            }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// The constructor does all the work. Theme, CSS type, registration and base folder are
        /// assigned before HandleRegistration runs, so the page is complete in HTMLDoc when the
        /// constructor returns, or the constructor throws.
        /// </summary>
        public RegistrationPageProducer(Theme theme, int regId, int themeFileEncoding, CssType cssType, string baseThemeFolder)
        {
            CssTypeEnum = cssType;
            this.Theme = theme; 
            this.Registration = new Registration(theme.RegTable, regId, theme);
            _baseDir = baseThemeFolder;
            HandleRegistration(themeFileEncoding);
        }

        private void HandleRegistration(int themeFileEncoding)
        {
            _logger.Trace("START");
            string sHTML = "";


            // IndexOf > 0 means the extension must appear after the first character of the
            // template name. A name without it, or starting with it, falls through to the VBS
            // test.
            if (this.Registration.Template().IndexOf(TEMPLATE_EXT, StringComparison.CurrentCultureIgnoreCase) > 0)
            {   //Process TM-type web page 
                string pageFileName = "";
                string sTemplate = this.Registration.Template();
                // The template name is resolved relative to the theme's folder. A missing file
                // stops production with an exception naming the path and RegId.
                pageFileName = Path.Combine(this.Registration.Theme.ThemeInfo.Folder, sTemplate);
                if (!File.Exists(pageFileName))
                {
                    throw new Exception(string.Format("File \"{0}\" does not exist. Used in Reg:{1}",
                                        pageFileName, this.Registration.RegId));
                }
                sHTML = LoadTextFile(pageFileName, themeFileEncoding);
                // HIDEONNULL blocks are resolved before custom tags are expanded. Tags inside a
                // removed block are therefore dropped with it and never expanded.
                sHTML = HandleHideOnNullTags(ref sHTML);
                sHTML = HandleCustomTags(ref sHTML);
                sHTML = ExpandVirtualDirectories(sHTML, false);
                sHTML = FixedHackTM(sHTML); // Removing some strange text inserted inside the head tag
                sHTML = HackOnLoadTag(ref sHTML);
                // Special characters are converted only after all tag expansion and patching. The
                // CSS/JavaScript block is added after that conversion.
                sHTML = CustomPageProducer.ConvertSpecialCharactersToHTML(sHTML); 
                
                //CSS and Javascript handling ----------------------------------------------------
                sHTML = AddCssAndJavascriptBlock(sHTML);
                //--------------------------------------------------------------------------------

            }
            else if (this.Registration.Template().IndexOf(VBS_EXT, StringComparison.CurrentCultureIgnoreCase) > 0)
            { //Process Havnehåndbog pages
                // Only templates ending in havne.vbs are generated. Any other VBS template gets a
                // short error page and a logged warning instead of an exception.
                if (this.Registration.Template().EndsWith("havne.vbs", StringComparison.CurrentCultureIgnoreCase))
                {
                    // fetch fields from associated havneData
                    string qry = string.Format("SELECT * FROM Reg , Havneliste WHERE (Reg.RegId = {0}) AND (Havneliste.Havne_Id = Reg.Havne_Id)",
                                               this.Registration.RegId);
                    // The query joins the registration row with its Havneliste row on Havne_Id.
                    // The result table, named "Reg", replaces the Registration so that
                    // HandleHavnePage can read columns from both tables by name.
                    DataSet ds = this.Registration.Theme.ThemeDatabase.LoadData(qry, "Reg");
                    DataTable regTable = ds.Tables["Reg"];
                    this.Registration = new Registration(regTable, this.Registration.RegId, this.Registration.Theme);
                    sHTML = HandleHavnePage();
                    sHTML = ExpandVirtualDirectories(sHTML, false);
                    sHTML = CustomPageProducer.ConvertSpecialCharactersToHTML(sHTML); 
                    
                    //CSS and Javascript handling ----------------------------------------------------
                    sHTML = AddCssAndJavascriptBlock(sHTML);
                    //--------------------------------------------------------------------------------

                }
                else
                {
                    sHTML = string.Format("<HTML><BODY><B>Error 404: Not supported page {0}</B></BODY></HTML>",
                                          this.Registration.Template());
                    sHTML = CustomPageProducer.ConvertSpecialCharactersToHTML(sHTML);
                    _logger.Warn(string.Format("Error 404: Not supported page {0}.", this.Registration.Template()));
                }
            }
            else
            {
                // A template with neither extension aborts production. HTMLDoc is assigned only
                // when one of the branches above completes.
                throw new Exception(string.Format("{0} (TEMPLATE)in Reg: {1} is not of type \"{2}\" or \"{3}\" ",
                                                  this.Registration.Template(), this.Registration.RegId,
                                                  TEMPLATE_EXT, VBS_EXT));
            }
            this.HTMLDoc = sHTML;
            _logger.Trace("END");
        }


        /// <summary>
        /// An exact, case-sensitive replacement of one literal sequence. A head tag written with
        /// different case or attribute quoting is left as it is.
        /// </summary>
        string FixedHackTM(string Text)
        {
            // <head><SUP><FONT size=-1>TM</FONT></SUP>EAD> -->
            return Text.Replace("<HEAD><SUP><FONT SIZE=\"-1\">TM</FONT></SUP>EAD>", "<HEAD>");
        }

        /// <summary>
        /// Repeats until no begin tag remains. Each pass finds the first begin tag, checks FIELD
        /// (and KEYFIELD when a table prefix is given), and either deletes the whole block or only
        /// its two tags. For example, &lt;HIDEONNULL FIELD="navn"&gt;abc&lt;/HIDEONNULL&gt; becomes
        /// "" when navn is blank and "abc" otherwise. Every pass removes at least the begin tag, so
        /// the loop ends.
        /// </summary>
        private string HandleHideOnNullTags(ref string Text)
        {
            _logger.Trace("START");
            string Result;
            int TagBegin = 0, TagEnd = 0,
                endTagBegin = 0, endTagEnd = 0;
            string fieldName = null;
            string keyFieldName = null;
            string tableName = null;
            string HTML = Text;

            while (FindHideOnNullTag(ref HTML, ref TagBegin, ref TagEnd,
                                    out fieldName, out keyFieldName,
                                    out tableName))
            {
                if (!FindHideOnNullEndTag(ref HTML, ref endTagBegin, ref endTagEnd))
                {
                    throw new Exception("<\\HIDEONNULL> tag missing");
                }
                // Each pass pairs the first begin tag in the text with the first end tag in the
                // text. Blocks must therefore follow one another rather than nest, and an end tag
                // placed before its begin tag is an error.
                if (TagBegin > endTagEnd)
                {
                    throw new Exception("/HIDEONNULL before HIDEONNULL.");
                }
                bool nullEntry;
                // A value that is null, empty or only whitespace counts as null. Without a table
                // prefix the value comes from the registration; with one, KEYFIELD is required to
                // find the extern row.
                if (string.IsNullOrWhiteSpace(tableName))
                {
                    nullEntry = string.IsNullOrWhiteSpace(this.Registration.FieldByName(fieldName));
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(keyFieldName))
                    {
                        throw new Exception(string.Format("{0} Keyfield missing!!!", HIDEONNULL_BEGIN_TAG));
                    }
                    nullEntry = string.IsNullOrWhiteSpace(this.Registration.ExternFieldByName(tableName, 
                                                                                              keyFieldName, 
                                                                                              fieldName));
                }

                if (nullEntry)
                {
                    // endTagEnd - TagBegin spans from the '<' of the begin tag to just past the
                    // '>' of the end tag. Content and both tags go in one Remove call.
                    HTML = HTML.Remove(TagBegin, endTagEnd - TagBegin); // delete whole segment
                }
                else   // Erase only begin and end HIDEONNULL tags
                {
                    // The end tag is removed first because it lies after the begin tag, so
                    // TagBegin and TagEnd stay valid. In the reverse order, a 20-character begin
                    // tag at 0 would shift an end tag at 25 to 5.
                    HTML = HTML.Remove(endTagBegin, endTagEnd - endTagBegin);
                    HTML = HTML.Remove(TagBegin, TagEnd - TagBegin);
                }
            }
            Result = HTML;
            _logger.Trace("END");
            return Result;
        }

        /// <summary>
        /// Searches from the start of the text. tagEnd is exclusive: "&lt;/HIDEONNULL&gt;" has 13
        /// characters, so a match at 10 gives tagBegin 10 and tagEnd 23. When there is no match it
        /// returns false and leaves tagEnd unchanged.
        /// </summary>
        private bool FindHideOnNullEndTag(ref string HTML, // Search html source
                                          ref int tagBegin, // Found startpos. of tag
                                          ref int tagEnd)   // Found end pos. of tag
        {
            bool Result = true;
            tagBegin = HTML.IndexOf(HIDEONNULL_END_TAG, StringComparison.CurrentCultureIgnoreCase);
            if (tagBegin == -1)
            {
                return false;
            }
            tagEnd = tagBegin + HIDEONNULL_END_TAG.Length;
            return Result;
        }


        /// <summary>
        /// Finds the first begin tag, cuts out its text up to and including '&gt;', and parses its
        /// parameters into field, key field and optional table name. Returning false ends the loop
        /// in HandleHideOnNullTags.
        /// </summary>
        private bool FindHideOnNullTag(ref string HTML,        // Search in
                                       ref int TagBegin, 
                                       ref int TagEnd,
                                       out string FieldName,
                                       out string KeyFieldName,
                                       out string TableName )
        {
            FieldName = "";
            KeyFieldName = "";
            TableName = "";

            // This IndexOf overload is a culture-sensitive, case-sensitive search, unlike the end
            // tag search.
            TagBegin = HTML.IndexOf(HIDEONNULL_BEGIN_TAG);
            if (TagBegin == -1)
            {
                return false; 
            }
            TagEnd = EndOfTagPos(ref HTML, ref TagBegin);

            // The substring includes the closing '>'; ConvertTagToTagParams skips that last
            // character.
            string tag = HTML.Substring(TagBegin, TagEnd - TagBegin);
            List<string> tagParams = new List<string>();
            ConvertTagToTagParams(tag, tagParams);
            FieldName = GetTagParam(tagParams, TAG_PARAM_FIELD);
            KeyFieldName = GetTagParam(tagParams, TAG_PARAM_KEYFIELD);
            SplitTableAndField(ref FieldName, ref TableName);
            // Only FIELD is required at this point. A missing KEYFIELD is rejected later, and only
            // when FIELD has a table prefix.
            if (string.IsNullOrEmpty(FieldName))
            {
                throw new Exception(string.Format("{0} missing \"Field\" parameter.", HIDEONNULL_BEGIN_TAG));
            }
            return true;
        }

        /// <summary>
        /// Split fieldName into tableName and fieldName if fieldname is prefixed by eg. "Esok."
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="tableName"></param>
        private void SplitTableAndField(ref string fieldName, ref string tableName)
        {
            // "Esok.navn" gives table "Esok" and field "navn". With more than one dot, as in
            // "a.b.c", only "a" and "b" are used. With no dot, tableName is left as the caller set
            // it, which is why callers initialise it to null or "".
            string[] splittedString = fieldName.Split('.');
            if (splittedString.Length == 1)
            {
                fieldName = splittedString[0];
            }
            else
            {
                tableName = splittedString[0];
                fieldName = splittedString[1];
            }
        }

        /// <summary>
        /// Splits a tag's text after its name into tokens. A token that opens with a double quote
        /// runs to the next double quote and is stored without the quotes; a token that opens with
        /// any other character runs to the next space and is stored exactly as written. For
        /// example, &lt;X "FIELD=a b" KEY=1&gt; gives "FIELD=a b" and "KEY=1".
        /// </summary>
        private void ConvertTagToTagParams(string tag, List<string> TagParams)
        {
            string tagParam = "";
            int i = tag.IndexOf(' ');
            bool QuoteStarted = false;
            char QuoteChar = ' ';

            // Starts at the first space, which skips the tag name, and stops before the last
            // character, the closing '>'.
            for (int t = i; t < tag.Length - 1; t++)
            {
                if (QuoteStarted)
                {
                    if (tag[t] == QuoteChar)
                    {
                        // For a space-delimited token QuoteChar is ' ', so the next space closes
                        // it here just as a closing quote closes a quoted token.
                        TagParams.Add(tagParam);
                        QuoteStarted = false;
                    }
                    else
                    {
                        tagParam += tag[t];
                    }
                }
                else // Quote not started
                {
                    if (tag[t] == ' ')
                    {
                        QuoteStarted = false;
                    }
                    else
                    {
                        if (tag[t] == '\"')
                        {
                            QuoteStarted = true;
                            QuoteChar = '\"';
                            tagParam = "";
                        }
                        else
                        {
                            QuoteStarted = true;
                            QuoteChar = ' ';
                            tagParam = tag[t].ToString();
                        }
                    }
                }
            }
            // A token still open when the scan ends is added here; this is how the last unquoted
            // parameter is kept.
            if (QuoteStarted)
            {
                TagParams.Add(tagParam);
            }
        }

        /// <summary>
        /// Scans forward from the character after '&lt;' and returns the index just past the first
        /// '&gt;'. For "&lt;HIDEONNULL X&gt;" at index 0 it returns 14. A '&lt;' met first, or no
        /// '&gt;' at all, throws.
        /// </summary>
        private int EndOfTagPos(ref string HTML, ref int TagStart)
        {
            int Result = 0;
            for (int i = TagStart + 1; i < HTML.Length; i++)
            {
                if (HTML[i].Equals('<'))
                {
                    throw new Exception("HIDEONNULL tag has a new \"<\" before \">\".");
                }
                else
                {
                    if (HTML[i].Equals('>'))
                    {
                        Result = i + 1; // Returns an exact tag end position
                        return Result;
                    }
                }
            }
            throw new Exception("HIDEONNULL tag missing \">\".");
        }

        /// <summary>
        /// Dispatches on the tag name, compared case-insensitively. Each REG tag is turned into tag
        /// text; an unknown name is rebuilt by OriginalTag so that it stays in the page unchanged.
        /// </summary>
        public override string HandleTag(string tagString, List<string> tagParams)
        {
            _logger.Trace("START");
            string Result = null;
            if (tagString.Equals("REGFIELD", StringComparison.CurrentCultureIgnoreCase))
            {
                Result = ExpandTagRegField(tagParams);
            }
            else if (tagString.Equals("REGGEOJUMP", StringComparison.CurrentCultureIgnoreCase))
            {
                Result = ExpandTagRegGeoJump(tagParams);
            }
            else if (tagString.Equals("REGSOUND", StringComparison.CurrentCultureIgnoreCase))
            {
                Result = ExpandTagRegSound(tagParams);
            }
            else if (tagString.Equals("REGPLAYSOUND", StringComparison.CurrentCultureIgnoreCase))
            {
                Result = ExpandTagRegPlaySound(tagParams);
            }
            else if (tagString.Equals("REGVIDEO", StringComparison.CurrentCultureIgnoreCase))
            {
                Result = ExpandTagRegVideo(tagParams);
            }
            else if (tagString.Equals("REGIMAGEMAP", StringComparison.CurrentCultureIgnoreCase))
            {
                Result = ExpandTagRegImageMap(tagParams);
            }
            else
            {
                Result = OriginalTag(tagString, tagParams);
            }
            _logger.Trace("END");
            return Result;
        }

        private string OriginalTag(string tagString, List<string> tagParams)
        {
            // Rebuilds the tag with every parameter quoted: name "FOO" with parameters a and b=1
            // gives <#FOO "a" "b=1">.
            string tag = "<#" + tagString;
            
            for (int i = 0; i<tagParams.Count;i++)
            {
                tag += " \"" + tagParams[i] + '\"';
            }
            tag += '>';
            return tag;
        }

        /// <summary>
        /// Turns REGGEOJUMP into a GEOJUMP tag that carries the registration's X and Y fields and
        /// the theme's coordinate system name. With X 100, Y 200 and MAP1=overview, it gives
        /// &lt;#GEOJUMP "X=100" "Y=200" "MAP1=overview" "SYSTEM=name"&gt;.
        /// </summary>
        private string ExpandTagRegGeoJump(List<string> tagParams)
        {
            _logger.Trace("END");
            string regGeojump = null;
            string map1Value = GetTagParam(tagParams, TAG_PARAM_MAP1);
            string map2Value = GetTagParam(tagParams, TAG_PARAM_MAP2);
            // A tag with no parameters is accepted. A tag that has parameters but neither a MAP1
            // nor a MAP2 value is rejected.
            if (string.IsNullOrWhiteSpace(map1Value) &&
                string.IsNullOrWhiteSpace(map2Value) &&
                tagParams.Count > 0)
            {
                throw new Exception(string.Format("#RegGeoJump illegal parameters: {0}", tagParams.ToString()));
            }
            regGeojump = "<#GEOJUMP ";
            string xVal = this.Registration.FieldByName("X");
            string yVal = this.Registration.FieldByName("Y");
            regGeojump += string.Format("\"X={0}\" \"Y={1}\" ", xVal, yVal);
            if (!string.IsNullOrWhiteSpace(map1Value))
            {
                regGeojump += string.Format("\"MAP1={0}\" ", map1Value);
            }
            if (!string.IsNullOrWhiteSpace(map2Value))
            {
                regGeojump += string.Format("\"MAP2={0}\" ", map2Value);
            }
            regGeojump += string.Format("\"SYSTEM={0}\">", this.Registration.Theme.ThemeInfo.CoorsystemName);
            _logger.Trace("END");
            return regGeojump;
        }

        /// <summary>
        /// Returns one field value for REGFIELD. The value comes from the registration, or from an
        /// extern table when FIELD is "Table.Field" and KEYFIELD is given. It is then
        /// float-formatted, plain-text formatted or passed through, and is HTML-escaped unless
        /// HTML=TRUE or plain text formatting was applied.
        /// </summary>
        public string ExpandTagRegField(List<string> tagParams)
        {
            _logger.Trace("START");
            string Result = null;
            string tableName = null;
            string fieldValue = null;

            string Field = GetTagParam(tagParams, TAG_PARAM_FIELD);
            string formatFloat = GetTagParam(tagParams, TAG_PARAM_FORMATFLOAT);
            string KeyField = GetTagParam(tagParams, TAG_PARAM_KEYFIELD);
            string PlainText = GetTagParam(tagParams, TAG_PARAM_PLAINTEXT);
            string isHTML = GetTagParam(tagParams, TAG_PARAM_HTML).ToUpper();

            SplitTableAndField(ref Field, ref tableName);
            // FORMATFLOAT and PLAINTEXT=TRUE cannot be combined. KEYFIELD without a table prefix
            // is rejected, and a table prefix without KEYFIELD is rejected further down.
            if (!string.IsNullOrWhiteSpace(formatFloat) &&
                PlainText.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
            {
                throw new Exception(string.Format("Both {0} and {1} parameter in #RegField Tag",
                                                  TAG_PARAM_FORMATFLOAT, 
                                                  TAG_PARAM_PLAINTEXT));
            }
            if (string.IsNullOrWhiteSpace(Field))
            {
                throw new Exception(string.Format("#RegField Tag param {0} missing!!!", TAG_PARAM_FIELD));
            }
            if (string.IsNullOrWhiteSpace(tableName) && !string.IsNullOrWhiteSpace(KeyField))
            {
                throw new Exception(string.Format("#RegField Tag param. {0}={1}, {2}={3} but extern table name is missing",
                                                  TAG_PARAM_FIELD, Field, TAG_PARAM_KEYFIELD, KeyField));
            }
            if (string.IsNullOrWhiteSpace(tableName))
            {
                fieldValue = this.Registration.FieldByName(Field);
            }
            else
            {
                if (string.IsNullOrWhiteSpace(KeyField))
                {
                    throw new Exception(string.Format("#RegField Tag param {0} missing!!!", TAG_PARAM_KEYFIELD));
                }

                fieldValue = this.Registration.ExternFieldByName(tableName, KeyField, Field);
            }
            if (!string.IsNullOrWhiteSpace(formatFloat))
            {
                try
                {
                    // Parsing and formatting use the current culture. "3.14159" with FORMATFLOAT
                    // "0.00" gives "3.14" where '.' is the decimal separator. A null, unparsable
                    // or badly formatted value becomes an inline message instead of an exception.
                    Result = FormatFloat(formatFloat, float.Parse(fieldValue));
                }
                catch (Exception)
                {
                    Result = "#RegField " + Field.ToUpper() + " value \"" + fieldValue +
                             "\" cannot be float formatted";
                }
            }
            else
            {
                if (PlainText.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
                {
                    isHTML = "TRUE"; // Insert hard codeded so that HTMLchars are not converted to HTML chars.
                    Result = PlainTextHTMLFormat(fieldValue);
                }
                else
                {
                    Result = fieldValue;
                }
            }
            // Without HTML=TRUE, the value's special characters are converted so the field's text
            // cannot inject markup.
            if (!isHTML.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
            {
                Result = CustomPageProducer.ConvertSpecialCharactersToHTML(Result);
            }
            return Result;
        }

        /// <summary>
        /// Ugghh!! tag text is richtext from access. Enters are replaced with a character 13 omly!
        /// This is not supported in HTML corrrectly. Therefore enter is replaced with <BR> and if two
        /// enters in a row then <BR><BR> or <P> 
        /// </summary>
        /// <param name="Text"></param>
        /// <returns></returns>
        private string PlainTextHTMLFormat(string Text)
        {
            _logger.Trace("START");
            string Result = "";
            if (Text != null)
            {
                string CR = "\r";
                string LF = "\n";


                // The replacement order matters. "a\r\n\r\nb\r\nc" becomes "a\n\nb\nc", then
                // "a<P>b\nc", then "a<P>b<BR>c". Replacing single LFs first would give <BR><BR>
                // and never <P>. Three LFs give <P><BR>, and null input gives "".
                Result = Text.Replace(CR, ""); // Because its only LF in HTML
                Result = Result.Replace(LF + LF, "<P>");
                Result = Result.Replace(LF, "<BR>");
            }
            _logger.Trace("END");
            return Result;
        }

        private string FormatFloat(string formatFlt, float p)
        {
            // formatFlt is a .NET numeric format string for the current culture. An invalid one
            // throws, and ExpandTagRegField's catch turns that into the inline message.
            return p.ToString(formatFlt);
        }

        private string ExpandTagRegSound(List<string> tagParams)
        {
            _logger.Trace("START");
            string Result = null;
            // Same lookup as REGPLAYSOUND and REGVIDEO; only the emitted tag name differs.
            Result = ExpandTagURL(tagParams, "SOUND");
            _logger.Trace("END");
            return Result;
        }

        /// <summary>
        /// Shared by the SOUND, PLAYSOUND and VIDEO expansions. The value is looked up like
        /// REGFIELD's and written unquoted: a field holding x.wav gives &lt;#SOUND URL=x.wav&gt;. A
        /// table prefix without KEYFIELD throws, and no escaping or formatting is applied.
        /// </summary>
        private string ExpandTagURL(List<string> tagParams, string tagName)
        {
            _logger.Trace("START");
            string Result = null;
            string extField = null;
            string tableName = null;
            string Field = GetTagParam(tagParams, TAG_PARAM_FIELD);
            string KeyField = GetTagParam(tagParams, TAG_PARAM_KEYFIELD);
            SplitTableAndField(ref Field, ref tableName);
            if (string.IsNullOrWhiteSpace(tableName))
            {
                extField = this.Registration.FieldByName(Field);
            }
            else
            {
                if (string.IsNullOrWhiteSpace(KeyField))
                {
                    throw new Exception(string.Format("#Reg{0} {1} missing!!!", tagName, TAG_PARAM_KEYFIELD));
                }
                extField = this.Registration.ExternFieldByName(tableName, KeyField, Field);
            }
            Result = string.Format("<#{0} URL={1}>", tagName, extField);
            _logger.Trace("END");
            return Result;
        }

        public string ExpandTagRegPlaySound(List<string> tagParams)
        {
            _logger.Trace("START");
            string Result = null;
            Result = ExpandTagURL(tagParams, "PLAYSOUND");
            _logger.Trace("END");
            return Result;
        }

        public string ExpandTagRegVideo(List<string> tagParams)
        {
            _logger.Trace("START");
            string Result = null;
            Result = ExpandTagURL(tagParams, "VIDEO");
            _logger.Trace("END");
            return Result;
        }


        /// <summary>
        /// Builds &lt;#IMAGEMAP NAME=n MAP=value&gt; from the NAME parameter and a field value
        /// looked up as in ExpandTagURL. Both are inserted without quotes or escaping.
        /// </summary>
        public string ExpandTagRegImageMap(List<string> tagParams)
        {
            _logger.Trace("START");
            string Result = null;
            string extField = null;
            string tableName = null;
            string Field = GetTagParam(tagParams, TAG_PARAM_FIELD);
            string KeyField = GetTagParam(tagParams, TAG_PARAM_KEYFIELD);
            string Name = GetTagParam(tagParams, TAG_PARAM_NAME);
            SplitTableAndField(ref Field, ref tableName);
            if (string.IsNullOrWhiteSpace(tableName))
            {
                extField = this.Registration.FieldByName(Field);
            }
            else
            {
                if (string.IsNullOrWhiteSpace(KeyField))
                {
                    throw new Exception(string.Format("#RegImageMap {0} missing!!!", TAG_PARAM_KEYFIELD));
                }
                extField = this.Registration.ExternFieldByName(tableName, KeyField, Field);
            }
            Result = string.Format("<#IMAGEMAP NAME={0} MAP={1}>",
                                   Name, extField);
            _logger.Trace("END");
            return Result;
        }

        /// <summary>
        /// Generates the complete havne page in code. The layout is a 625-wide table: a header row
        /// with the linked name and any plan links, a 412-wide left column of photos with captions
        /// followed by text fields, and a light side column of feature icons. Empty fields leave
        /// nothing behind, so every section shrinks to what the registration holds.
        /// </summary>
        private string HandleHavnePage()
        {
            string lastPictureRow = "Fotograferet:";
            // Must be set before InsertFeatureIcons runs, because that method indexes this list by
            // position.
            aFeatureIcons = CreateFeatureIcons("");
            StringBuilder Text = new StringBuilder();
            Text.Append("<HTML>\n");
            Text.Append("<HEAD>\n");
            Text.Append(string.Format("<TITLE>{0}</TITLE>\n", this.Registration.GetName()));
            Text.Append("</HEAD>\n");
            Text.Append(string.Format("<BODY BGCOLOR=\"#ffffff\" LINK={0}>\n", DARK_BLUE));
            Text.Append("<CENTER>\n");
            Text.Append("<TABLE WIDTH=\"625\" BORDER=\"0\" CELLSPACING=\"0\" CELLPADDING=\"0\">\n");
            Text.Append(string.Format("<TR><TD COLSPAN=\"3\" valign=\"center\" height=\"30\" bgcolor={0}>\n", LIGHT_BLUE));
            Text.Append(string.Format("<font size=\"4\" color=\"{0}\">\n", DARK_BLUE));
            // <A HREF="geo://X=6272534|Y=1429390|System=WGS84(Graph)">
            Text.Append(string.Format("&nbsp;<A HREF=\"{0}\"><b>{1}</b></A></font>\n",
                                     GetGeoUrl(), this.Registration.GetName()));
            Text.Append(string.Format("<td bgcolor=\"{0}\"><font size=\"4\" color={1}>\n", LIGHT_BLUE, DARK_BLUE));

            // Show havneplan if any
            String strPlan = this.Registration.FieldByName("plan");
            // Each of plan, plan2 and plan3 adds a link only when its field is non-blank; the
            // field value is the file name without ".jpg".
            if (!string.IsNullOrWhiteSpace(strPlan))
            {
                Text.Append(string.Format("<A HREF=\"{0}\">Vis havneplan</a><br>\n", GetShellopenFile(strPlan)));
            }
            // Show havneplan 2 if any
            String strPlan2 = this.Registration.FieldByName("plan2");
            if (!string.IsNullOrWhiteSpace(strPlan2))
            {
                Text.Append(string.Format("<A HREF=\"{0}\">Vis havneplan 2</a><br>\n", GetShellopenFile(strPlan2)));
            }
            // Show havneplan 3 if any
            String strPlan3 = this.Registration.FieldByName("plan3");
            if (!string.IsNullOrWhiteSpace(strPlan3))
            {
                Text.Append(string.Format("<A HREF=\"{0}\">Vis havneplan 3</a><br>\n", GetShellopenFile(strPlan3)));
            }
            Text.Append("</tr>\n");
            Text.Append(string.Format("<tr><td colspan=\"2\" height=\"8\"><td colspan=\"2\" bgcolor=\"{0}\">\n", LIGHT_BLUE));
            Text.Append("<TR>\n");
            Text.Append("<TD WIDTH=\"412\" VALIGN=\"TOP\"><font size=2>\n");

            //--------- INSERT 7 PICTURES 
            // picture 1
            String strFoto = this.Registration.FieldByName("foto1");
            // Each photo's caption field is inserted even when its photo field is blank, because
            // InsertField checks only its own field.
            if (!string.IsNullOrWhiteSpace(strFoto))
            {
                Text.Append(GetPictureFile(strFoto));
            }
            Text.Append(InsertField(lastPictureRow, "opr1"));
            String strFoto2 = this.Registration.FieldByName("foto2");
            if (!string.IsNullOrWhiteSpace(strFoto2))
            {
                Text.Append(GetPictureFile(strFoto2));
            }
            Text.Append(InsertField(lastPictureRow, "opr2"));
            String strFoto3 = this.Registration.FieldByName("foto3");
            if (!string.IsNullOrWhiteSpace(strFoto3))
            {
                Text.Append(GetPictureFile(strFoto3));
            }
            Text.Append(InsertField(lastPictureRow, "opr3"));
            String strFoto4 = this.Registration.FieldByName("foto4");
            if (!string.IsNullOrWhiteSpace(strFoto4))
            {
                Text.Append(GetPictureFile(strFoto4));
            }
            Text.Append(InsertField(lastPictureRow, "opr4"));
            String strFoto5 = this.Registration.FieldByName("foto5");
            if (!string.IsNullOrWhiteSpace(strFoto5))
            {
                Text.Append(GetPictureFile(strFoto5));
            }
            Text.Append(InsertField(lastPictureRow, "opr5"));
            String strFoto6 = this.Registration.FieldByName("foto6");
            if (!string.IsNullOrWhiteSpace(strFoto6))
            {
                Text.Append(GetPictureFile(strFoto6));
            }
            Text.Append(InsertField(lastPictureRow, "opr6"));
            String strFoto7 = this.Registration.FieldByName("foto7");
            if (!string.IsNullOrWhiteSpace(strFoto7))
            {
                Text.Append(GetPictureFile(strFoto7));
            }

            Text.Append(InsertField(lastPictureRow, "opr7"));

            //--------- INSERT FIELDS 
            Text.Append(InsertField("Havnen", "havnen"));
            // InsertField drops every blank field together with its bold title, so the order here
            // is the page order of whatever is present.
            Text.Append(InsertField("Dybder", "dybder"));
            Text.Append(InsertField("Største skibe", "storste"));
            Text.Append(InsertField("Vandstand", "vandstand"));
            Text.Append(InsertField("Strøm", "strom"));
            Text.Append(InsertField("Besejling", "besejling"));
            Text.Append(InsertField("Advarsel", "advarsel"));
            Text.Append(InsertField("Bro", "vejbro"));
            Text.Append(InsertField("Tunnel", "tunnel"));
            Text.Append(InsertField("Fartbegrænsning", "fartbegr"));
            Text.Append(InsertField("Afmærkning", "afmaerk"));
            Text.Append(InsertField("Båker", "baaker"));
            Text.Append(InsertField("Fyr", "fyr"));
            Text.Append(InsertField("Tågesignal", "taagesignal"));
            Text.Append(InsertField("Kabler", "kabler"));
            Text.Append(InsertField("Ledninger", "ledninger"));
            Text.Append(InsertField("Ankerplads", "ankerpl"));
            Text.Append(InsertField("Ankringsforbud", "ankringsforbud"));
            Text.Append(InsertField("Lods", "lods"));
            Text.Append(InsertField("Lodstvang", "lodstvang"));
            Text.Append(InsertField("Bugsering", "bugsering"));
            Text.Append(InsertField("Redningsstation", "redningsstation"));
            Text.Append(InsertField("Ressourcer", "ressourcer"));
            Text.Append(InsertField("Havnekontor", "havnekontor"));
            Text.Append(InsertField("Toldklarering", "toldklarering"));
            Text.Append(InsertField("Havneområde", "havneomraade"));
            Text.Append(InsertField("Særlige bestemmelser", "saerlige"));
            Text.Append(string.Format("<TD WIDTH=\"8\"><TD WIDTH=\"14\" BGCOLOR=\"{0}\">\n", LIGHT_BLUE));
            Text.Append(string.Format("<TD width=\"191\" VALIGN=\"TOP\" BGCOLOR=\"{0}\"><font size=\"2\" color=\"{1}\">\n",
                                   LIGHT_BLUE, DARK_BLUE));

            //--------- INSERT FEATURE ICONS
            Text.Append("<b>Faciliteter</b><br>\n");
            // The ranges are 1-based and inclusive over the 30 icons from CreateFeatureIcons:
            // 18+3+4+5 = 30, so each icon appears once, in rows of at most six.
            Text.Append(InsertFeatureIcons(1, 18, 6));
            Text.Append("<p>\n");
            Text.Append("<b>Service</b><br>\n");
            Text.Append(InsertFeatureIcons(19, 21, 6));
            Text.Append("<p>\n");
            Text.Append("<b>Proviantering</b><br>\n");
            Text.Append(InsertFeatureIcons(22, 25, 6));
            Text.Append("<p>\n");
            Text.Append("<b>Transport · Kommunikation</b><br>\n");
            Text.Append(InsertFeatureIcons(26, 30, 6));
            Text.Append("<p>\n");
            Text.Append("</font>\n");

            Text.Append("</TABLE>\n");
            Text.Append("</CENTER>\n");
            Text.Append("</BODY>\n");
            Text.Append("</HTML>\n");

            return Text.ToString();
        }

        private string InsertField(string fieldTitle, string fieldName)
        {
            // Returns "" for a blank field, and otherwise the bold title, a line break, the raw
            // value and a paragraph tag. The value is not escaped here; conversion happens on the
            // whole page afterwards.
            StringBuilder str = new StringBuilder("");
            string strField = this.Registration.FieldByName(fieldName);
            if (!string.IsNullOrWhiteSpace(strField))
            {
                str.Append(string.Format("<b>{0}</b><br>{1}<p>\n", fieldTitle, strField));
            }
            return str.ToString();
        }


        /// <summary>
        /// Emits one 30x30 image for each icon from position intFirst to intLast (1-based,
        /// inclusive), with a &lt;br&gt; before every intBreak-th icon of the group. For (1, 18,
        /// 6), indexes 0..17 give j 0..17, and breaks fall before j 6 and 12, which makes three
        /// rows of six.
        /// </summary>
        private string InsertFeatureIcons(int intFirst, int intLast, int intBreak)
        {
            StringBuilder Result = new StringBuilder("");
            intFirst--;
            intLast--;
            for (int i = intFirst; i <= intLast; i++)
            {
                string strFeatureIconPath = "";
                string strFeatureIconAlt = "";
                int j = i - intFirst;
                if ((j % intBreak) == 0 && (j != 0))
                {
                    Result.Append("<br>\n");
                }
                // The picture stem gets "1.gif" or "0.gif" appended, so FileName "bad" becomes
                // hdtheme:\pictogra\bad1.gif or bad0.gif.
                strFeatureIconPath = string.Format("hdtheme:\\pictogra\\{0}", aFeatureIcons[i].FileName);
                string strField = this.Registration.FieldByName(aFeatureIcons[i].Field);
                // An icon shows the "1" image only when its field is non-blank and not exactly
                // "0". Any other text, such as "-1" or "x", counts as yes.
                bool blnJa = !string.IsNullOrWhiteSpace(strField);
                if (blnJa)
                {
                    if (strField.Equals("0")) //In Access Is Numeric = No equal Nej
                    {
                        blnJa = false;
                    }
                }
                strFeatureIconAlt = aFeatureIcons[i].Title;
                if (blnJa)
                {
                    strFeatureIconPath += "1.gif";
                    strFeatureIconAlt += ": Ja";
                }
                else
                {
                    strFeatureIconPath += "0.gif";
                    strFeatureIconAlt += ": Nej";
                }

                Result.AppendLine(string.Format("<img width=30 height=30 src=\"{0}\" alt=\"{1}\">",
                                         strFeatureIconPath, strFeatureIconAlt));
            }
            return Result.ToString();
        }

        private string GetGeoUrl()
        {
            StringBuilder Result = new StringBuilder("geo://");
            Result.Append(string.Format("X={0}", this.Registration.FieldByName("Reg.X")));
            Result.Append(string.Format("|Y={0}", this.Registration.FieldByName("Reg.Y")));
            Result.Append(string.Format("|System={0}", this.Registration.Theme.ThemeInfo.CoorLabel));
            return Result.ToString();
        }


        private string GetShellopenFile(string file)
        {
            string Result = string.Format("shellopen://hdtheme:\\planer\\Havner\\{0}.jpg", file);
            return Result;
        }

        private string GetPictureFile(string file)
        {  //<center><IMG BORDER=0 SRC="hdtheme:\pictures\Havner\17_1.jpg"></center>
            // The photo value is the file name without ".jpg", placed inside a centred, borderless
            // IMG tag.
            string Result = string.Format("<center><IMG BORDER=0 SRC=\"hdtheme:\\pictures\\Havner\\{0}.jpg\"></center>", file);
            return Result;
        }

        /// <summary>
        /// Field is the registration column that decides yes or no, and FileName is the picture
        /// stem. The title is localised from the key "C_" plus the upper-cased field, so "bad"
        /// looks up "C_BAD". imgDirPath is stored on the icon unchanged.
        /// </summary>
        public static HavneFeatureIcon AddFeatureIcon(string strField, string strFileName, string imgDirPath)
        {
            HavneFeatureIcon featureIcon = new HavneFeatureIcon();
            featureIcon.Field = strField;
            featureIcon.FileName = strFileName;
            featureIcon.Title = ATranslator<TH>.Localise("C_" + strField.ToUpper());
            featureIcon.ImgDirPath = imgDirPath;
            return featureIcon;
    }

        /// <summary>
        /// The order of this list is significant: InsertFeatureIcons picks the groups by position,
        /// 1-18, 19-21, 22-25 and 26-30. Several entries use a field name that differs from the
        /// picture stem, for example "vaskem" with "vask", so both arguments must be kept when the
        /// list is edited.
        /// </summary>
        public static List<HavneFeatureIcon> CreateFeatureIcons(string imgDirPath)
        {
            return new List<HavneFeatureIcon>()
            {
                AddFeatureIcon("Miljoestation", "Miljoestation", imgDirPath),
                AddFeatureIcon("apotek", "apotek", imgDirPath),
                AddFeatureIcon("bad", "bad", imgDirPath),
                AddFeatureIcon("bank", "bank", imgDirPath),
                AddFeatureIcon("el", "el", imgDirPath),
                AddFeatureIcon("frisor", "frisor", imgDirPath),
                AddFeatureIcon("handicap", "handicap", imgDirPath),
                AddFeatureIcon("toilet", "toilet", imgDirPath),
                AddFeatureIcon("vand", "vand", imgDirPath),
                AddFeatureIcon("vaskem", "vask", imgDirPath),
                AddFeatureIcon("cafe", "kaffe", imgDirPath),
                AddFeatureIcon("camping", "camping", imgDirPath),
                AddFeatureIcon("cykel", "cykel", imgDirPath),
                AddFeatureIcon("grill", "grill", imgDirPath),
                AddFeatureIcon("legepl", "legeplads", imgDirPath),
                AddFeatureIcon("restau", "restaurant", imgDirPath),
                AddFeatureIcon("surf", "surf", imgDirPath),
                AddFeatureIcon("info", "info", imgDirPath),
                AddFeatureIcon("kran", "kran", imgDirPath),
                AddFeatureIcon("slip", "slip", imgDirPath),
                AddFeatureIcon("varksted", "vaerft", imgDirPath),
                AddFeatureIcon("benzin", "diesel", imgDirPath),
                AddFeatureIcon("gas", "gas", imgDirPath),
                AddFeatureIcon("kiosk", "kiosk", imgDirPath),
                AddFeatureIcon("proviant", "proviant", imgDirPath),
                AddFeatureIcon("bus", "bus", imgDirPath),
                AddFeatureIcon("farge", "faerge", imgDirPath),
                AddFeatureIcon("post", "post", imgDirPath),
                AddFeatureIcon("tele", "telefon", imgDirPath),
                AddFeatureIcon("tog", "tog", imgDirPath),
            };
        }
        #endregion Methods
    }
}
