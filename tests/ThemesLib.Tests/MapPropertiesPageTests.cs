/*
 * These tests check the chart properties page built from GTHEME.MDB in a gtheme folder under the
 * themes root. GlobalTheme fills the MapProperties, Kort, MapBounds, NoteKort, Noter, reg and
 * Indsejlkort tables that the producer reads. One test asks for a page by chart key and checks the
 * chart data, the notes coloured by their type, the example icons and the error lines. The other
 * asks by map and image id and checks how the map type picks the heading, a parent chart, an index
 * of parents or an error body.
 */
using System.IO;
using WELNEVEL.LORRAVEX.Plugins.ThemesLib;
using Xunit;

namespace ThemesLib.Tests
{
    public class MapPropertiesPageTests
    {
        /// <summary>
        /// Map m1 is a chart whose key 101 has a Kort row. Maps m2 and m3 are chartchild entries
        /// tied to parent charts through Indsejlkort, m2 to one parent and m3 to two. Map m4 has a
        /// type that the producer rejects.
        /// </summary>
        private static TestThemes GlobalTheme()
        {
            var themes = new TestThemes();
            Directory.CreateDirectory(Path.Combine(themes.Root, "gtheme"));
            // The MapBounds rows for m1 are inserted out of PointNumber order and outline the
            // square from 0,0 to 10,10. Registration 12, at 50,50, lies outside that square, and
            // its icon is expected to be left out.
            TestThemes.Execute(Path.Combine(themes.Root, "gtheme", "GTHEME.MDB"),
                "CREATE TABLE MapProperties (MapKey TEXT, MapId TEXT, ImageId TEXT, MapType TEXT, ChildName TEXT)",
                "INSERT INTO MapProperties VALUES ('101', 'm1', 'i1', 'chart', 'Havnekort'), ('C1', 'm2', 'i2', 'chartchild', ''),"
                    + " ('C2', 'm3', 'i3', 'chartchild', ''), ('U', 'm4', 'i4', 'weird', '')",
                "CREATE TABLE Kort (KortNrDK TEXT, KortTitel TEXT, Maalestok INTEGER, KortNrInt TEXT, OpdatInfo TEXT, UdgaveNr INTEGER,"
                    + " UdgaveMaanedAar TEXT, TryktMaanedAar TEXT, ForklaText TEXT, Brokort1 TEXT, Brokort2 TEXT, kildediagram TEXT)",
                "INSERT INTO Kort VALUES ('101', 'Skagen Havn', 50000, '1301', 'EfS 12/2026', 3, 'maj 2020', 'juni 2021', 'Kilde: Geodata', 'Bro A', '', 'k101.gif')",
                "CREATE TABLE MapBounds (MapId TEXT, ImageId TEXT, PointNumber INTEGER, X REAL, Y REAL)",
                "INSERT INTO MapBounds VALUES ('m1', 'i1', 3, 10, 10), ('m1', 'i1', 1, 0, 0), ('m1', 'i1', 4, 0, 10), ('m1', 'i1', 2, 10, 0)",
                "CREATE TABLE NoteKort (noteid INTEGER, kortnrda TEXT)",
                "INSERT INTO NoteKort VALUES (1, '101'), (2, '101'), (3, '101'), (4, '101'), (5, '101'), (99, '101'), (6, '102')",
                "CREATE TABLE Noter (noteid INTEGER, notetype TEXT, headlineDa TEXT, textDa TEXT)",
                "INSERT INTO Noter VALUES (1, 'R', 'Skydeområde', 'Skydning'), (2, 'g', '', 'Grøn'), (3, 's', 'Sort', 'Mørk'),"
                    + " (4, 'a', 'Blå', 'Vand'), (5, 'x', 'Forkert', 'Type'), (6, 'r', 'Andet kort', 'Ikke her')",
                "CREATE TABLE reg (regid INTEGER, noteid INTEGER, X REAL, Y REAL, Icon TEXT)",
                "INSERT INTO reg VALUES (11, 1, 5, 5, 'skyd.gif'), (12, 1, 50, 50, 'ude.gif'), (13, 4, 2, 3, 'a.gif'), (14, 4, 7, 7, 'b.gif')",
                "CREATE TABLE Indsejlkort (ImageId TEXT, Name TEXT, ParentKortNrDk TEXT)",
                "INSERT INTO Indsejlkort VALUES ('i2', 'Ind1', '101'), ('i3', 'Ind2', '101'), ('i3', 'Ind2', '102')");
            return themes;
        }

        /// <summary>
        /// Each note gives a coloured heading row and a text row, and the empty trailing TD cells
        /// are part of the expected markup.
        /// </summary>
        private static string Warning(string color, string headline, string text) =>
            "<TR><TD WIDTH=412 BGCOLOR=" + color + "><FONT SIZE=2 COLOR=#FFFFFF><B>" + headline + "</B></FONT><TD><TD></TR>"
            + "<TR><TD WIDTH=412><FONT SIZE=2>" + text + "</FONT><TD><TD></TR>";

        [Fact]
        public void AChartPageByKeyShowsTheChartDataAndItsNotes()
        {
            var themes = GlobalTheme();
            // This adds twenty red notes, 100 to 119, to chart 101, plus registration 15 at 1,1 on
            // the last of them. Note 119 is expected to appear with its icon.
            TestThemes.Execute(Path.Combine(themes.Root, "gtheme", "GTHEME.MDB"),
                "WITH RECURSIVE n(i) AS (SELECT 100 UNION ALL SELECT i + 1 FROM n WHERE i < 119) INSERT INTO NoteKort SELECT i, '101' FROM n",
                "INSERT INTO Noter SELECT noteid, 'r', 'Rød ' || noteid, 'Mere' FROM NoteKort WHERE noteid >= 100",
                "INSERT INTO reg VALUES (15, 119, 1, 1, 'r.gif')");
            // Icon sources are the gtheme folder written as a file URL that ends in a backslash.
            // The kildediagram link later uses the same path with forward slashes.
            string gtheme = "file://localhost/" + Path.Combine(themes.Root, "gtheme") + "\\";
            string Icon(int regId, string icon) =>
                "<A href=\"javascript:window.external.InvokeFromJSGeo('regid=" + regId + "')\"><IMG BORDER=0 SRC=\"" + gtheme + icon + "\"></A>&nbsp;";

            string html = new MapPropertiesPageProducer(themes.Root, CssType.dark).HandlePage("101");

            // Non-ASCII text in the page comes out as numeric character references, and the dark
            // style sits in the head after the title.
            Assert.StartsWith("<HTML>\n<HEAD>\n<TITLE>Kortoplysninger</TITLE>\n" + CustomPageProducer.CSS_STYLE_DARK + "</HEAD>", html);
            Assert.Contains("<H1>\nHavnekort<br>\nSkagen Havn<BR>1:50000</H1>", html);
            Assert.Contains("<H1>\n101<BR>INT 1301<BR></H1>", html);
            Assert.Contains("Opdateret til EfS 12/2026<BR>Udgave nr. 3, maj 2020<BR>Trykt juni 2021<BR><P>Kilde: Geodata<BR><P>", html);
            Assert.Contains("<a href=\"javascript:window.external.InvokeFromJSShellOpen('" + gtheme.Replace('\\', '/') + "kildedia/k101.gif')\">Vis kildediagram</a>", html);
            Assert.Contains("<B>Brokort</B><BR>&nbsp;<A HREF=123>Bro A</A><BR><P>", html);

            // Note 1 has type R and is shown in red. Only registration 11 lies within the bounds,
            // so the wording is the singular Se eksempel with one icon.
            Assert.Contains(Warning("#FF0000", "Skydeomr&#229;de", "Skydning") + "<TR><TD WIDTH=412><FONT SIZE=2>Se eksempel: &nbsp;"
                + Icon(11, "skyd.gif") + "<TD><TD></TR>", html);
            Assert.DoesNotContain("ude.gif", html);
            Assert.Contains(Warning("#FF0000", "R&#248;d 119", "Mere") + "<TR><TD WIDTH=412><FONT SIZE=2>Se eksempel: &nbsp;" + Icon(15, "r.gif"), html);
            // A note with an empty headline is headed BEMÆRK in green. Type s is shown black, and
            // type a blue with two icons and the plural Se eksempler.
            Assert.Contains(Warning("#007F00", "BEM&#198;RK", "Gr&#248;n") + "<TD><TD></TR>", html);
            Assert.Contains(Warning("#000000", "Sort", "M&#248;rk") + "<TD><TD></TR>", html);
            Assert.Contains(Warning("#0000FF", "Bl&#229;", "Vand") + "<TR><TD WIDTH=412><FONT SIZE=2>Se eksempler: &nbsp;"
                + Icon(13, "a.gif") + Icon(14, "b.gif") + "<TD><TD></TR>", html);
            // Note 5, with an unknown type, and note 99, which is missing, are reported as text
            // inside the page rather than raising an error. Note 6 belongs to chart 102 and does
            // not appear.
            Assert.Contains("Noter table: NoteId 5 has invalid value in notetype field.", html);
            Assert.Contains("NoteId 99 not found in Note table.", html);
            Assert.DoesNotContain("Ikke her", html);
        }

        [Fact]
        public void APageByMapAndImageIdFollowsTheMapType()
        {
            var themes = GlobalTheme();
            var producer = new MapPropertiesPageProducer(themes.Root, CssType.white);

            // An unknown chart key returns null instead of a page.
            Assert.Null(producer.HandlePage("nosuchkey"));
            Assert.Contains("<H1>\nSkagen Havn<BR>1:50000</H1>", producer.HandlePage("m1", "i1", "", ""));
            // When the fourth argument is not empty, it is shown as a heading line above the chart
            // title; when it is empty, that line is dropped.
            Assert.Contains("<H1>\nIndsejlet<br>\nSkagen Havn<BR>1:50000</H1>", producer.HandlePage("m1", "i1", "", "Indsejlet"));
            // A chartchild with a single parent chart gets that parent's page.
            Assert.Contains("<H1>\nSkagen Havn<BR>1:50000</H1>", producer.HandlePage("m2", "i2", "", ""));

            // When a chartchild has two parents, the page lists both as links instead of picking
            // one.
            string several = producer.HandlePage("m3", "i3", "", "");
            Assert.Contains("Indsejlingskort Ind2\n", several);
            Assert.Contains("Dette indsejlingskort er indsat i flere søkort.", several);
            Assert.Contains("<a href=GetSelfUrl+KortNrDk+101+ChildName+>101</a><br>\n<a href=GetSelfUrl+KortNrDk+102+ChildName+>102</a><br>", several);

            // Unknown ids and an unknown map type each give a short body message, and the white
            // producer keeps the dark style out of it.
            Assert.Contains("<BODY>\nIngen kortinformationer for dette kort: \"mx\" \"ix\".</BODY>", producer.HandlePage("mx", "ix", "", ""));
            Assert.Contains("<BODY>\nUnknown map type weird. MapProperties table is broken.</BODY>", producer.HandlePage("m4", "i4", "", ""));
            Assert.DoesNotContain(CustomPageProducer.CSS_STYLE_DARK, producer.HandlePage("m4", "i4", "", ""));
        }
    }
}
