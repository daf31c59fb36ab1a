/*
 * Builds an HTML page of chart information from tables read through GlobalDatabase. The
 * one-argument HandlePage turns a chart key into MapId, ImageId and ChildName through
 * MapProperties. It passes them to the four-argument HandlePage, which writes the page shell and
 * either renders that chart directly or dispatches each MapProperties row by MapType.
 * DisplayChartProperties reads the Kort row, the chart outline from MapBounds and the chart's
 * notes, and sorts the notes into four colour groups. It attaches example icons from the reg table
 * whose positions PointInPolygon finds inside the outline, and WriteWarning renders each group.
 * The working dictionaries and arrays in DisplayChartProperties and DisplayChartChildProperties
 * are numbered from 1, so index 0 is never written or read.
 */
using System;
using System.Text;
using System.Data;
using System.Collections.Generic;

using NLog;


namespace WELNEVEL.LORRAVEX.Plugins.ThemesLib
{
    /// <summary>
    /// Keeps no per-page state in fields; each HandlePage call builds its HTML in local
    /// StringBuilders and returns it as a string.
    /// </summary>
    public class MapPropertiesPageProducer : CustomPageProducer
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each name is passed to GlobalDatabase.LoadData and then used again to index Tables in
        /// the returned DataSet, so the same constant must serve both places.
        /// </summary>
        private const string INDSEJLKORT_TABLE = "Indsejlkort";
        private const string KORT_TABLE = "Kort";
        private const string NOTE_KORT_TABLE = "NoteKort";
        private const string NOTER_TABLE = "Noter";
        private const string MAP_BOUNDS_TABLE = "MapBounds";
        private const string MAP_PROPERTIES = "MapProperties";

        /// <summary>
        /// Label prefixes written before values from the Kort row; cstrBridgeChart also builds the
        /// column names Brokort1 to Brokort5 and heads the bridge-chart list.
        /// </summary>
        private const string cstrCorrections = "Opdateret til ";
        private const string cstrEditionNo = "Udgave nr. ";
        private const string cstrPrinted = "Trykt ";
        private const string cstrBridgeChart = "Brokort";
        private const string cstrHarborPlans = "Havneplaner";
        /// <summary>
        /// Headline used when a note's headline column is blank.
        /// </summary>
        private const string cstrDefaultHeadline = "BEMÆRK";
        /// <summary>
        /// Column names in Noter holding a note's text and headline.
        /// </summary>
        private const string strNoteTextColName = "textDa";
        private const string strNoteHeadlineColName = "headlineDa";

        /// <summary>
        /// Of the two values set here, only CssTypeEnum is read in this class, by the four-argument
        /// HandlePage to decide whether the dark style block goes into the head.
        /// </summary>
        public MapPropertiesPageProducer(string baseDir, CssType cssType)
        {
            _baseDir = baseDir;
            CssTypeEnum = cssType;
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a '...' SQL literal, e.g. O'Neil
        /// becomes O''Neil. Null passes through, and String.Format prints it as nothing, which
        /// gives an empty literal.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Entry point by chart key. It looks up MapProperties by MapKey and returns null when no
        /// row matches, so callers must handle a missing page. When several rows match, only the
        /// first is used.
        /// </summary>
        public string HandlePage(string strKortNrDk)
        {
            _logger.Trace("Start");
            string htmlPage = null;

            string mapProperties_sql = String.Format("SELECT * FROM MapProperties WHERE MapKey='{0}'", EscapeSqlValue(strKortNrDk));

            DataSet mapProperties_set = GlobalDatabase.LoadData(mapProperties_sql, MAP_PROPERTIES);
            DataTable mapProperties_table = mapProperties_set.Tables[MAP_PROPERTIES];

            if (mapProperties_table.Rows.Count > 0)
            {
                // MapId and ImageId identify the image for the MapBounds query further down;
                // ChildName only adds a heading line.
                DataRow mapsdata_row = mapProperties_table.Rows[0];
                string strMapId = LoaderMDB.FieldByName("MapId", mapsdata_row);
                string strImageId = LoaderMDB.FieldByName("ImageId", mapsdata_row);

                string strChildName = LoaderMDB.FieldByName("ChildName", mapsdata_row);
                // A non-blank key makes the other overload go straight to DisplayChartProperties
                // instead of searching MapProperties a second time.
                htmlPage = HandlePage(strMapId, strImageId, strKortNrDk, strChildName);
                // ExpandVirtualDirectories runs once, on the finished page, after all fragments
                // are joined.
                htmlPage = ExpandVirtualDirectories(htmlPage, true);
            }
            _logger.Trace("End");

            return htmlPage;
        }


        /// <summary>
        /// Writes the HTML shell and chooses the body. With a non-blank strKortNrDk it renders that
        /// chart at once. Otherwise it renders a section for every MapProperties row of the
        /// MapId/ImageId pair, one after another, so one image can produce several chart sections
        /// on the same page.
        /// </summary>
        public string HandlePage(string strMapId, string strImageId, string strKortNrDk, string strChildName)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<HTML>");
            sb.AppendLine("<HEAD>");

            sb.AppendLine("<TITLE>Kortoplysninger</TITLE>");

            // Only the dark style adds a style block; every other CssType leaves the head with
            // just the title.
            switch (CssTypeEnum)
            {
                case CssType.dark:
                    sb.Append(CSS_STYLE_DARK);
                    break;
                default:
                    break;
            }


            sb.AppendLine("</HEAD>");
            sb.AppendLine("<BODY>");

            // The chart key takes priority: when it is given, strMapId and strImageId are used
            // only for the outline and registrations inside DisplayChartProperties.
            if (!String.IsNullOrWhiteSpace(strKortNrDk))
            {
                sb.Append(DisplayChartProperties(strMapId, strImageId, strKortNrDk, strChildName));
            }
            else
            {
                string mapProperties_sql = String.Format("SELECT MapType, MapKey FROM MapProperties WHERE MapId='{0}' AND ImageId='{1}'", EscapeSqlValue(strMapId), EscapeSqlValue(strImageId));
                DataSet mapProperties_set = GlobalDatabase.LoadData(mapProperties_sql, MAP_PROPERTIES);
                DataTable mapProperties_table = mapProperties_set.Tables[MAP_PROPERTIES];
                // No row for the pair: a plain message goes into the body instead of chart data.
                if (mapProperties_table.Rows.Count == 0)
                {
                    sb.Append(DisplayNoMapProperties(strMapId, strImageId));
                }
                else
                {
                    foreach (DataRow mapsdata_row in mapProperties_table.Rows)
                    {
                        string strMapType = LoaderMDB.FieldByName("MapType", mapsdata_row);
                        string strDKChartNo = LoaderMDB.FieldByName("MapKey", mapsdata_row);
                        // Types are compared ignoring case, so "Chart" and "CHART" take this
                        // branch too; the chart number comes from each row's MapKey, not from the
                        // caller.
                        if (strMapType.Equals("chart", StringComparison.CurrentCultureIgnoreCase))
                        {
                            sb.Append(DisplayChartProperties(strMapId, strImageId, strDKChartNo, strChildName));
                        }
                        else if (strMapType.Equals("chartchild", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // Child charts are resolved through Indsejlkort by ImageId, so
                            // strChildName is not passed on from here.
                            sb.Append(DisplayChartChildProperties(strMapId, strImageId));
                        }
                        else
                        {
                            // An unrecognised type adds a message for that row; the loop still
                            // renders the remaining rows.
                            sb.Append(DisplayUnknownMapType(strMapType));
                        }
                    }
                }
            }



            sb.AppendLine("</BODY>");
            sb.AppendLine("</HTML>");

            return sb.ToString();
        }

        private string DisplayNoMapProperties(string strMapId, string strImageId)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("Ingen kortinformationer for dette kort: \"{0}\" \"{1}\".", strMapId, strImageId);
            return sb.ToString();
        }

        /// <summary>
        /// Joins with plus signs and no encoding: AddURLParam(AddURLParam("GetSelfUrl", "KortNrDk",
        /// "101"), "ChildName", "") gives "GetSelfUrl+KortNrDk+101+ChildName+".
        /// </summary>
        private string AddURLParam(string url, string name, string value)
        {
            string result = url + "+" + name + "+" + value;
            return result;
        }


        /// <summary>
        /// Renders the section for an image listed in Indsejlkort, where each row names one parent
        /// chart in ParentKortNrDk. With exactly one row it shows that parent's full chart
        /// properties. With several rows it shows a table that lists a link to each parent. With
        /// none it returns a plain message.
        /// </summary>
        public string DisplayChartChildProperties(string strMapId, string strImageId)
        {
            StringBuilder sb = new StringBuilder();
            string sql = string.Format("SELECT * FROM {0} WHERE ImageId = '{1}'", INDSEJLKORT_TABLE, EscapeSqlValue(strImageId));
            //First we find the name of the chart

            DataSet chart_set = GlobalDatabase.LoadData(sql, INDSEJLKORT_TABLE);
            DataTable chart_table = chart_set.Tables[INDSEJLKORT_TABLE];
            if (chart_table.Rows.Count == 0)
            {
                sb.AppendFormat("Kortoplysninger mangler for dette indsejlingskort: {0}", strImageId);
            }
            else
            {
                // counter numbers the rows from 1 and ends as the row count; arrParent and arrHREF
                // share these keys so the link loop can pair each URL with its chart number.
                int counter = 0;
                string strName = "";
                Dictionary<int, string> arrParent = new Dictionary<int, string>();
                Dictionary<int, string> arrHREF;
                arrHREF = new Dictionary<int, string>();
                foreach (DataRow record in chart_table.Rows)
                {
                    counter++;
                    if (counter == 1)
                    {
                        // The heading name is taken from the first row only.
                        strName = LoaderMDB.FieldByName("Name", record);
                    }
                    string strParentKortNrDk = LoaderMDB.FieldByName("ParentKortNrDk", record);
                    arrParent[counter] = strParentKortNrDk;
                    // Each link gets the parent's chart number and an empty ChildName.
                    arrHREF[counter] = AddURLParam(AddURLParam("GetSelfUrl", "KortNrDk", strParentKortNrDk), "ChildName", "");
                }

                if (counter == 1)
                {
                    // The parent is shown with an empty child name, so no extra heading line is
                    // added above its title.
                    sb.Append(DisplayChartProperties(strMapId, strImageId, arrParent[1], ""));
                }
                else
                {
                    string strLine1;
                    if (counter > 1)
                    {
                        strLine1 = "Dette indsejlingskort er indsat i flere søkort. Listen til højre viser de søkort, indsejlingskortet er indsat i.<p>" +
                            "Bemærk, at indsejlingskort vedligeholdes i forbindelse med ajourføring af de søkort, de er indsat i. Hvis der er forskellige vedligeholdelsesdatoer i disse kort, " +
                            "er det den nyeste af disse, der er gældende for dette indsejlingskort.<p>";
                    }
                    else
                    {
                        strLine1 = "Dette kort er indsat i et andet søkort. Kortoplysningerne for det indsatte kort er de samme som for hovedkortet.<p>" +
                            "Klik på linket til højre for at vise kortoplysninger for kortet.<p>";
                    }
                    // Same two-column layout as DisplayChartProperties: name on the left of a grey
                    // header, explanatory text below it and the parent list on the right.
                    sb.AppendLine("<CENTER>");
                    sb.AppendLine("<TABLE WIDTH=625 CELLSPACING=0 CELLPADDING=0>");
                    sb.AppendLine("<TR>");
                    sb.AppendLine("<TD COLSPAN=2 WIDTH=412 VALIGN=TOP BGCOLOR=#CCCCCC>");
                    sb.AppendLine("<H1>");
                    sb.AppendFormat("Indsejlingskort {0}\n", strName);
                    sb.AppendLine("</H1>");
                    sb.AppendLine("<TD WIDTH=200 ALIGN=RIGHT VALIGN=TOP BGCOLOR=#CCCCCC>");
                    sb.AppendLine("<H1>");
                    sb.AppendLine("</H1>");
                    sb.AppendLine("</TR>");
                    sb.AppendLine("<TR>");
                    sb.AppendLine("<TD WIDTH=412>");
                    sb.AppendLine("<FONT SIZE=2><br>");
                    sb.Append(strLine1);
                    sb.AppendLine("</FONT>");
                    sb.AppendLine("<TD WIDTH=6>");
                    sb.AppendLine("<TD WIDTH=200 valign=top>");
                    sb.AppendLine("<FONT SIZE=2>");
                    sb.AppendLine("<br><b>Indsat i</b><br>");
                    foreach (int key in arrHREF.Keys)
                    {
                        // Link text is the parent chart number; the href is the URL built in the
                        // loop above.
                        sb.AppendLine("<a href=" + arrHREF[key] + ">" + arrParent[key] + "</a><br>");
                    }
                    sb.AppendLine("</FONT>");
                    sb.AppendLine("</TR>");
                    sb.AppendLine("</TABLE>");
                    sb.AppendLine("</CENTER>");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Renders one chart's information table and returns a plain message instead when KortNrDK
        /// has no Kort row. The order matters: the Kort row fills the header and details, and
        /// MapBounds must be loaded before the notes because each registration is tested against
        /// that outline. The four colour groups are filled while the notes are read and are written
        /// only at the end.
        /// </summary>
        private string DisplayChartProperties(string strMapId, string strImageId, string strDKChartNo, string strChildName)
        {
            StringBuilder sb = new StringBuilder();
            // Upper limits for the numbered columns read from the Kort row: Havnepl1 to Havnepl5
            // and Brokort1 to Brokort5.
            int cintMaxNumHarborPlans = 5;
            int cintMaxNumBridgeCharts = 5;
            Dictionary<int, string> arrHarborPlans = new Dictionary<int, string>();
            Dictionary<int, string> arrBridgeCharts = new Dictionary<int, string>();
            // Per colour group: headings and texts keyed from 1 in note order, an icon count per
            // note, and 2-D icon and link arrays indexed [note number, icon number]. The red,
            // green, Ret and blue groups take notetype r, g, s and a.
            Dictionary<int, string> arrGreenHeadings = new Dictionary<int, string>();
            Dictionary<int, string> arrGreen = new Dictionary<int, string>();
            Dictionary<int, string> arrRedHeadings = new Dictionary<int, string>();
            Dictionary<int, string> arrRed = new Dictionary<int, string>();
            Dictionary<int, string> arrRetHeadings = new Dictionary<int, string>();
            Dictionary<int, string> arrRet = new Dictionary<int, string>();
            Dictionary<int, string> arrBlueHeadings = new Dictionary<int, string>();
            Dictionary<int, string> arrBlue = new Dictionary<int, string>();
            Dictionary<int, int> arrNumRedIcons = new Dictionary<int, int>();
            string[,] arrRedIcons;
            string[,] arrRedLinks;
            Dictionary<int, int> arrNumGreenIcons = new Dictionary<int, int>();
            string[,] arrGreenIcons;
            string[,] arrGreenLinks;
            Dictionary<int, int> arrNumRetIcons = new Dictionary<int, int>();
            string[,] arrRetIcons;
            string[,] arrRetLinks;
            Dictionary<int, int> arrNumBlueIcons = new Dictionary<int, int>();
            string[,] arrBlueIcons;
            string[,] arrBlueLinks;
            int intNumRed = 0;
            int intNumGreen = 0;
            int intNumRet = 0;
            int intNumBlue = 0;
            // Outline vertices of the chart, keyed from 1 in PointNumber order.
            Dictionary<int, double> arrCoordX = new Dictionary<int, double>();
            Dictionary<int, double> arrCoordY = new Dictionary<int, double>();



            string sql = String.Format("SELECT * FROM {0} WHERE KortNrDK = '{1}'", KORT_TABLE, EscapeSqlValue(strDKChartNo));
            DataSet chart_set = GlobalDatabase.LoadData(sql, KORT_TABLE);
            DataTable chart_table = chart_set.Tables[KORT_TABLE];

            // No Kort row: return at once, before MapBounds, NoteKort, Noter or reg are queried.
            if (chart_table.Rows.Count == 0)
            {
                sb.Append("Chart not found in Kort table: " + strDKChartNo);
                return sb.ToString();
            }

            DataRow mapsdata_row = chart_table.Rows[0];
            string strChartName = LoaderMDB.FieldByName("KortTitel", mapsdata_row);
            // Maalestok gets the prefix "1:", e.g. 50000 becomes "1:50000".
            string strScale = "1:" + LoaderMDB.FieldByName("Maalestok", mapsdata_row);

            string strChartNoINT = LoaderMDB.FieldByName("KortNrInt", mapsdata_row);
            // A blank international number leaves strChartNoINT empty, so the right header cell
            // shows only a line break; otherwise e.g. 1234 becomes "INT 1234".
            if (String.IsNullOrWhiteSpace(strChartNoINT))
            {
                strChartNoINT = "";
            }
            else if (strChartNoINT.Length == 0)
            {
                strChartNoINT = "";
            }
            else
            {
                strChartNoINT = "INT " + strChartNoINT;
            }

            string strCorrections = cstrCorrections + LoaderMDB.FieldByName("OpdatInfo", mapsdata_row);
            string strEditionNo = cstrEditionNo + LoaderMDB.FieldByName("UdgaveNr", mapsdata_row) + ", " + LoaderMDB.FieldByName("UdgaveMaanedAar", mapsdata_row);
            string strPrinted;
            string strPrintedMonthYear = LoaderMDB.FieldByName("TryktMaanedAar", mapsdata_row);
            // The printed line is left empty when TryktMaanedAar is blank; the corrections and
            // edition labels are written even when their fields are empty.
            if (!String.IsNullOrWhiteSpace(strPrintedMonthYear))
            {
                strPrinted = cstrPrinted + strPrintedMonthYear;
            }
            else
            {
                strPrinted = "";
            }

            string strCredit = LoaderMDB.FieldByName("ForklaText", mapsdata_row);

            int intNumAvailableHarborPlans = 0;
            // Blank columns are skipped and the rest are packed onto consecutive keys: if only
            // Havnepl2 and Havnepl5 are filled, they become keys 1 and 2.
            for (int i = 1; i <= cintMaxNumHarborPlans; i++)
            {
                string mapDescCol = "Havnepl" + i;
                string strDescription = LoaderMDB.FieldByName(mapDescCol, mapsdata_row);
                if (!String.IsNullOrWhiteSpace(strDescription))
                {
                    intNumAvailableHarborPlans++;
                    arrHarborPlans[intNumAvailableHarborPlans] = strDescription;
                }
            }


            int intNumAvailableBridgecharts = 0;
            for (int i = 1; i <= cintMaxNumBridgeCharts; i++)
            {
                string mapDescCol = cstrBridgeChart + i;
                string strDescription = LoaderMDB.FieldByName(mapDescCol, mapsdata_row);
                if (!String.IsNullOrWhiteSpace(strDescription))
                {
                    intNumAvailableBridgecharts++;
                    arrBridgeCharts[intNumAvailableBridgecharts] = strDescription;
                }
            }

            // Sorting by PointNumber makes consecutive keys adjacent corners of the outline; inum
            // ends as the vertex count and is passed to PointInPolygon.
            sql = String.Format("SELECT * FROM {0} WHERE (MapId = '{1}') AND (ImageId = '{2}') ORDER BY PointNumber", MAP_BOUNDS_TABLE, EscapeSqlValue(strMapId), EscapeSqlValue(strImageId));
            DataSet bounds_set = GlobalDatabase.LoadData(sql, MAP_BOUNDS_TABLE);
            DataTable bounds_table = bounds_set.Tables[MAP_BOUNDS_TABLE];

            int inum = 0;
            foreach (DataRow rows_bounds in bounds_table.Rows)
            {
                inum++;
                // Double.Parse without a culture argument uses the current culture, so the stored
                // X and Y text must match its number format; non-numeric text throws.
                arrCoordX[inum] = Double.Parse(LoaderMDB.FieldByName("X", rows_bounds));
                arrCoordY[inum] = Double.Parse(LoaderMDB.FieldByName("Y", rows_bounds));
            }

            // Note ids linked to this chart; each NoteKort row drives one pass of the note loop
            // below.
            sql = String.Format("SELECT noteid FROM {0} WHERE kortnrda = '{1}'", NOTE_KORT_TABLE, EscapeSqlValue(strDKChartNo));
            DataSet notekort_set = GlobalDatabase.LoadData(sql, NOTE_KORT_TABLE);
            DataTable notekort_table = notekort_set.Tables[NOTE_KORT_TABLE];

            // Noter and reg are loaded whole once and then filtered per note through DataViews,
            // instead of running one query per note.
            System.Data.DataTable dtNoter = GlobalDatabase.LoadDataTable(NOTER_TABLE);
            System.Data.DataView dvNoter = new DataView(dtNoter);

            System.Data.DataTable dtReg = GlobalDatabase.LoadDataTable("reg");
            System.Data.DataView dvReg = new DataView(dtReg);

            // A row for each note of the chart and a column for each registration, counted from 1.
            int intMaxNotes = notekort_table.Rows.Count + 1;
            // Both sizes are one more than a count so that index 0 can stay unused. The bounds
            // hold: a group's note number cannot exceed the NoteKort row count, and a note's icon
            // count cannot exceed the reg row count. For example, 3 notes and 40 registrations
            // give 4 by 41 arrays.
            int intMaxIcons = dtReg.Rows.Count + 1;
            arrRedIcons = new string[intMaxNotes, intMaxIcons];
            arrRedLinks = new string[intMaxNotes, intMaxIcons];
            arrGreenIcons = new string[intMaxNotes, intMaxIcons];
            arrGreenLinks = new string[intMaxNotes, intMaxIcons];
            arrRetIcons = new string[intMaxNotes, intMaxIcons];
            arrRetLinks = new string[intMaxNotes, intMaxIcons];
            arrBlueIcons = new string[intMaxNotes, intMaxIcons];
            arrBlueLinks = new string[intMaxNotes, intMaxIcons];




            foreach (DataRow rows_notekort in notekort_table.Rows)
            {
                // Int32.Parse throws when noteid is not integer text.
                int intNoteId = Int32.Parse(LoaderMDB.FieldByName("noteid", rows_notekort));

                // The filter uses the parsed integer, so the value needs no quoting.
                dvNoter.RowFilter = $" noteid = {intNoteId} ";

                sql = String.Format("SELECT * FROM {0} WHERE noteid = {1}", NOTER_TABLE, intNoteId);

                // A note missing from Noter gets an inline message, and the continue also skips
                // its registrations.
                if (dvNoter.Count == 0)
                {
                    sb.AppendFormat("NoteId {0} not found in Note table.", intNoteId);
                    continue;
                }

                // Only the first Noter row with this id is used.
                System.Data.DataRow drNoter = dvNoter[0].Row;
                string strNoteType = LoaderMDB.FieldByName("notetype", drNoter);
                string strHeadline = LoaderMDB.FieldByName(strNoteHeadlineColName, drNoter);
                string strText = LoaderMDB.FieldByName(strNoteTextColName, drNoter);
                if (String.IsNullOrWhiteSpace(strHeadline))
                {
                    strHeadline = cstrDefaultHeadline;
                }

                // Lower-casing lets R, G, S and A match as well. With a null type no group is
                // filled; the registration loop still runs, but its switch matches no case, so no
                // icons are kept. The same happens for an invalid type.
                if (strNoteType != null)
                {
                    strNoteType = strNoteType.ToLower();

                    // The group counter moves to the new note's number before any of its icons are
                    // added, so the icon switch below can use that counter as the current note's
                    // row.
                    switch (strNoteType)
                    {
                        case "r":
                            intNumRed++;
                            arrRed[intNumRed] = strText;
                            arrRedHeadings[intNumRed] = strHeadline;
                            arrNumRedIcons[intNumRed] = 0;
                            break;
                        case "g":
                            intNumGreen++;
                            arrGreen[intNumGreen] = strText;
                            arrGreenHeadings[intNumGreen] = strHeadline;
                            arrNumGreenIcons[intNumGreen] = 0;
                            break;
                        case "s":
                            intNumRet++;
                            arrRet[intNumRet] = strText;
                            arrRetHeadings[intNumRet] = strHeadline;
                            arrNumRetIcons[intNumRet] = 0;
                            break;
                        case "a":
                            intNumBlue++;
                            arrBlue[intNumBlue] = strText;
                            arrBlueHeadings[intNumBlue] = strHeadline;
                            arrNumBlueIcons[intNumBlue] = 0;
                            break;
                        default:
                            sb.AppendFormat("Noter table: NoteId {0} has invalid value in notetype field.", intNoteId);
                            break;
                    }
                }

                // Every registration tied to this note is a candidate example; only those whose
                // position lies inside the chart outline are kept.
                dvReg.RowFilter = $"noteid = {intNoteId}";
                foreach (DataRowView rowView in dvReg)
                {
                    DataRow rows_reg = rowView.Row;
                    double dblX = Double.Parse(LoaderMDB.FieldByName("X", rows_reg));
                    double dblY = Double.Parse(LoaderMDB.FieldByName("Y", rows_reg));
                    // With no MapBounds rows inum is 0, PointInPolygon returns false, and the
                    // chart shows no example icons.
                    if (PointInPolygon(arrCoordX, arrCoordY, inum, dblX, dblY))
                    {
                        switch (strNoteType)
                        {
                            case "r":
                                // The count is raised first and the icon is then stored at the new
                                // count, so icons fill columns 1, 2, 3 and so on, and the count
                                // equals the last column used; e.g. the second icon of red note 2
                                // lands in arrRedIcons[2, 2].
                                arrNumRedIcons[intNumRed] = arrNumRedIcons[intNumRed] + 1;
                                arrRedIcons[intNumRed, arrNumRedIcons[intNumRed]] = LoaderMDB.FieldByName("Icon", rows_reg);
                                // Each icon links to its registration by regid through the geo
                                // scheme.
                                arrRedLinks[intNumRed, arrNumRedIcons[intNumRed]] = "geo://regid=" + LoaderMDB.FieldByName("regid", rows_reg);
                                break;
                            case "g":
                                arrNumGreenIcons[intNumGreen] = arrNumGreenIcons[intNumGreen] + 1;
                                arrGreenIcons[intNumGreen, arrNumGreenIcons[intNumGreen]] = LoaderMDB.FieldByName("Icon", rows_reg);
                                arrGreenLinks[intNumGreen, arrNumGreenIcons[intNumGreen]] = "geo://regid=" + LoaderMDB.FieldByName("regid", rows_reg);
                                break;
                            case "s":
                                arrNumRetIcons[intNumRet] = arrNumRetIcons[intNumRet] + 1;
                                arrRetIcons[intNumRet, arrNumRetIcons[intNumRet]] = LoaderMDB.FieldByName("Icon", rows_reg);
                                arrRetLinks[intNumRet, arrNumRetIcons[intNumRet]] = "geo://regid=" + LoaderMDB.FieldByName("regid", rows_reg);
                                break;
                            case "a":
                                arrNumBlueIcons[intNumBlue] = arrNumBlueIcons[intNumBlue] + 1;
                                arrBlueIcons[intNumBlue, arrNumBlueIcons[intNumBlue]] = LoaderMDB.FieldByName("Icon", rows_reg);
                                arrBlueLinks[intNumBlue, arrNumBlueIcons[intNumBlue]] = "geo://regid=" + LoaderMDB.FieldByName("regid", rows_reg);
                                break;
                        }
                    }
                }
            }


            // Header row: chart name and scale on the left, Danish and international chart numbers
            // on the right, on a grey background.
            sb.AppendLine("<CENTER>");
            sb.AppendLine("<TABLE WIDTH=625 CELLSPACING=0 CELLPADDING=0>");
            sb.AppendLine("<TR>");
            sb.AppendLine("<TD COLSPAN=2 WIDTH=412 VALIGN=TOP BGCOLOR=#CCCCCC>");
            sb.AppendLine("<H1>");
            // The child name is written above the chart title only when it is non-blank.
            if (!String.IsNullOrWhiteSpace(strChildName))
            {
                sb.Append(strChildName).Append("<br>\n");
            }
            sb.Append(strChartName).Append("<BR>");
            sb.Append(strScale);
            sb.AppendLine("</H1>");
            sb.AppendLine("<TD WIDTH=200 ALIGN=RIGHT VALIGN=TOP BGCOLOR=#CCCCCC>");
            sb.AppendLine("<H1>");
            sb.Append(strDKChartNo).Append("<BR>");
            sb.Append(strChartNoINT).Append("<BR>");
            sb.AppendLine("</H1>");
            sb.AppendLine("</TR>");
            sb.AppendLine("<TR>");
            sb.AppendLine("<TD WIDTH=412>");
            sb.AppendLine("<FONT SIZE=2>");
            sb.Append(strCorrections).Append("<BR>");
            sb.Append(strEditionNo).Append("<BR>");
            sb.Append(strPrinted).Append("<BR><P>");
            // The credit text goes through HTMLEncode, which turns line breaks into <br>.
            sb.Append(HTMLEncode(strCredit)).Append("<BR><P>");
            sb.AppendLine("</FONT>");
            sb.AppendLine("<TD WIDTH=6>");
            sb.AppendLine("<TD WIDTH=200 valign=top>");
            sb.AppendLine("<FONT SIZE=2>");

            // The source diagram link uses the shellopen scheme with the file name under
            // gtheme:\kildedia\; no link is written when the field is blank.
            string strSourceDiagram = LoaderMDB.FieldByName("kildediagram", mapsdata_row);
            if (!String.IsNullOrWhiteSpace(strSourceDiagram))
            {
                strSourceDiagram = @"shellopen://gtheme:\kildedia\" + strSourceDiagram;
                sb.AppendLine(String.Format("<a href=\"{0}\">Vis kildediagram</a><p>", strSourceDiagram));
            }

            // The heading and list appear only when at least one Brokort column was filled;
            // entries are shown in packed key order.
            if (intNumAvailableBridgecharts > 0)
            {
                sb.AppendFormat("<B>{0}</B><BR>", cstrBridgeChart);
                for (int i = 1; i <= intNumAvailableBridgecharts; i++)
                {
                    sb.AppendFormat("&nbsp;<A HREF=123>{0}</A><BR>", arrBridgeCharts[i]);
                }
                sb.AppendLine("<P>");
            }

            sb.AppendLine("</FONT>");
            sb.AppendLine("</TR>");

            // Colour groups are written in a fixed order: red, green, Ret (black) and then blue. A
            // group with no notes writes nothing.
            sb.Append(WriteWarning(arrRedHeadings, arrRed,
                intNumRed, "#FF0000", arrNumRedIcons, arrRedIcons, arrRedLinks));

            sb.Append(WriteWarning(arrGreenHeadings, arrGreen,
                intNumGreen, "#007F00", arrNumGreenIcons, arrGreenIcons, arrGreenLinks));

            sb.Append(WriteWarning(arrRetHeadings, arrRet,
                intNumRet, "#000000", arrNumRetIcons, arrRetIcons, arrRetLinks));

            sb.Append(WriteWarning(arrBlueHeadings, arrBlue,
                intNumBlue, "#0000FF", arrNumBlueIcons, arrBlueIcons, arrBlueLinks));

            sb.AppendLine("</TABLE>");
            sb.AppendLine("</CENTER>");

            // ConvertSpecialCharactersToHTML runs on the whole fragment, including any note error
            // messages added during the loop, which therefore appear before the table.
            return ConvertSpecialCharactersToHTML(sb.ToString());
        }


        /// <summary>
        /// Writes rows for entries 1 to intNumEntries of one colour group: a headline row in white
        /// bold text on strColor, a text row, and, for notes with icons, a row of linked images.
        /// Every dictionary must hold keys 1 through intNumEntries or the lookup throws
        /// KeyNotFoundException; DisplayChartProperties meets this by setting all three whenever it
        /// counts a note.
        /// </summary>
        public string WriteWarning(Dictionary<int, string> astrHeadlineArray, Dictionary<int, string> astrTextArray,
            int intNumEntries, string strColor,
            Dictionary<int, int> aintNumIcons, string[,] astrIcons, string[,] astrLinks)
        {
            StringBuilder sb = new StringBuilder();
            if (intNumEntries > 0)
            {

                for (int i = 1; i <= intNumEntries; i++)
                {
                    string headline = HTMLEncode(astrHeadlineArray[i]);
                    string warning = HTMLEncode(astrTextArray[i]);

                    sb.AppendFormat("<TR><TD WIDTH=412 BGCOLOR={0}><FONT SIZE=2 COLOR=#FFFFFF><B>{1}</B></FONT><TD><TD></TR>" +
                        "<TR><TD WIDTH=412><FONT SIZE=2>{2}</FONT><TD><TD></TR>", strColor, headline, warning);

                    int intNumIcons = aintNumIcons[i];
                    if (intNumIcons > 0)
                    {
                        sb.Append("<TR><TD WIDTH=412><FONT SIZE=2>");
                        // The label is singular or plural depending on the icon count.
                        if (intNumIcons > 1)
                        {
                            sb.Append("Se eksempler: &nbsp;");
                        }
                        else
                        {
                            sb.Append("Se eksempel: &nbsp;");
                        }
                        for (int j = 1; j <= intNumIcons; j++)
                        {
                            // Icon file names are resolved under gtheme:\ and each image is
                            // wrapped in the link to its registration.
                            sb.AppendFormat("<A href=\"{0}\"><IMG BORDER=0 SRC=\"gtheme:\\{1}\"></A>&nbsp;", astrLinks[i, j], astrIcons[i, j]);
                        }
                    }
                    sb.Append("<TD><TD></TR>");
                }
                sb.AppendLine("<BR>");
                sb.AppendLine("<P>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Only replaces Environment.NewLine with &lt;br&gt;; other characters stay as they are,
        /// and null or whitespace input is returned unchanged.
        /// </summary>
        private string HTMLEncode(string text)
        {
            string retVal = text;

            if (!String.IsNullOrWhiteSpace(text))
            {
                retVal = text.Replace(Environment.NewLine, "<br>");
            }

            return retVal;
        }


        /// <summary>
        /// Even-odd test: counts the outline edges crossed by a vertical ray from (X, Y) towards
        /// larger Y, and an odd count means inside. Vertices are keys 1 to PointCount, and the last
        /// joins back to the first. Example: square (0,0),(10,0),(10,10),(0,10) with point (5,5):
        /// only the top edge at y=10 is above, giving one crossing, so inside; for (5,15) no edge
        /// is above, so outside.
        /// </summary>
        private bool PointInPolygon(Dictionary<int, double> XPoints, Dictionary<int, double> YPoints, int PointCount, double X, double Y)
        {
            bool inside = false;
            for (int i = 1; i <= PointCount; i++)
            {
                double x1 = XPoints[i];
                double y1 = YPoints[i];
                double x2, y2;
                if (i == PointCount)
                {
                    x2 = XPoints[1];
                    y2 = YPoints[1];
                }
                else
                {
                    x2 = XPoints[i + 1];
                    y2 = YPoints[i + 1];
                }

                // The edge spans X when X lies between x1 and x2 inclusive, whichever end is
                // larger.
                if ((x1 - X) * (X - x2) >= 0)
                {
                    // Skips vertical edges, and edges whose left end is exactly at X, so each edge
                    // covers (left, right] in x. A ray through a shared vertex then toggles once
                    // where the outline crosses it and an even number of times where it only
                    // touches.
                    if ((x1 == X) && (x2 > x1) || (x2 == X) && (x1 > x2) || (x1 == x2))
                        continue;
                    // The skip above rules out x1 == x2, so the slope is defined; the edge's line
                    // y = a*x + b is evaluated at X, and only an edge above the point toggles the
                    // result.
                    double a = (y2 - y1) / (x2 - x1);
                    double b = y1 - a * x1;
                    double y = a * X + b;
                    if (y > Y)
                    {
                        inside = !inside;
                    }
                }
            }
            return inside;
        }


        private string DisplayUnknownMapType(string strMapType)
        {
            // The message text becomes the section body for an unrecognised MapType.
            string htmlPage = String.Format("Unknown map type {0}. MapProperties table is broken.", strMapType);
            return htmlPage;
        }


        // Not used in this implementation.
        public override string HandleTag(string tagString, List<string> tagParams)
        {
            return "";
        }
    }
}
