/*
 * These tests render list templates that hold a LISTREGISTRATIONS tag over the reg table of a
 * theme named havn. HavnTheme sets up four registrations in two regions, along with a headlines
 * table for those regions. Page writes the template into either the theme's shared folder or
 * gtheme, then renders it. The tests cover tables filled down the columns, lists grouped under
 * headlines, picture grids, and where templates are looked up.
 */
using WELNEVEL.LORRAVEX.Plugins.ThemesLib;
using Xunit;

namespace ThemesLib.Tests
{
    public class RegistrationListPageTests
    {
        /// <summary>
        /// The names include Ærø, so the tests also see non-ASCII turned into character references.
        /// Region values 1 and 2 match the rows of the headlines table.
        /// </summary>
        private static (TestThemes, Theme) HavnTheme()
        {
            var themes = new TestThemes();
            themes.Add("havn", "Title=Havne p\u00e5 \u00c6r\u00f8",
                "CREATE TABLE reg (regid INTEGER, name TEXT, x REAL, y REAL, template TEXT, kind TEXT, region INTEGER, picture TEXT)",
                "INSERT INTO reg VALUES (1, 'Ærø', 0, 0, 'a.TPL', 'fyr', 2, 'hdtheme:\\p\\1.jpg'), (2, 'Bakke', 0, 0, 'a.TPL', 'fyr', 1, 'hdtheme:\\p\\2.jpg'),"
                    + " (3, 'Anholt', 0, 0, 'a.TPL', 'fyr', 2, 'hdtheme:\\p\\3.jpg'), (5, 'Skagen', 0, 0, 'a.TPL', 'havn', 1, 'hdtheme:\\p\\5.jpg')",
                "CREATE TABLE headlines (fieldvalue INTEGER, headline TEXT)",
                "INSERT INTO headlines VALUES (1, 'Nord'), (2, 'Syd')");
            return (themes, themes.Open("havn"));
        }

        private static string Page(TestThemes themes, Theme theme, string list, bool global = false)
        {
            // Each call overwrites list.TPL, so one test can render several tags in turn.
            themes.Write(global ? "gtheme/list.TPL" : "shared/havn/list.TPL", "<html><head></head><body><h1><#THEMETITLE></h1>" + list + "</body></html>");
            return new RegistrationListPageProducer(theme, "list.TPL", CustomPageProducer.DEFAULT_THEME_FILE_ENCODING_CODE, global, CssType.white, themes.Root).HTMLDoc;
        }

        private static string Link(int regId, string name) =>
            "<A HREF=\"javascript:window.external.InvokeFromJSBrowseReg(" + regId + ");\">" + name + "</A>";

        [Fact]
        public void ATableListsTheFilteredRegistrationsDownTheColumns()
        {
            var (themes, theme) = HavnTheme();

            // Quoting lets the FILTER parameter hold spaces. The value between ! marks keeps the
            // three fyr rows and drops Skagen.
            string html = Page(themes, theme, "<#LISTREGISTRATIONS \"FILTER=kind = !fyr!\" ORDERBY=name COLUMNS=2 WIDTH=400>");

            Assert.Contains("<h1>Havne p&#229; &#198;r&#248;</h1>", html);
            // A width of 400 over two columns gives cells 185 wide with gaps 15 wide: 2 × 185 + 2
            // × 15 = 400.
            string cell = "<TD WIDTH=185 VALIGN=\"TOP\">", gap = "<TD WIDTH=\"15\">&nbsp;</TD>";
            // Names fill each column from top to bottom. By name, Anholt and Bakke take the first
            // column and Ærø the second, so the short column ends in an empty cell 185 wide.
            Assert.Contains("<TABLE WIDTH=\"400\" BORDER=\"0\" CELLSPACING=\"0\" CELLPADDING=\"0\" ><TR>"
                + cell + Link(3, "Anholt") + "</TD>" + gap + cell + Link(1, "&#198;r&#248;") + "</TD>" + gap + "</TR><TR>"
                + cell + Link(2, "Bakke") + "</TD>" + gap + "<TD WIDTH=185>&nbsp;</TD>" + gap + "</TR></TABLE>", html);
        }

        [Fact]
        public void AGroupedListHeadsEachGroupWithItsHeadline()
        {
            var (themes, theme) = HavnTheme();
            string tag = "GROUPBY=region ORDERBY=name \"HEADFONT=SIZE=4 COLOR=red\" FONT=";

            string all = Page(themes, theme, "<#LISTREGISTRATIONS " + tag + ">");
            string filtered = Page(themes, theme, "<#LISTREGISTRATIONS FILTER=kind=!fyr! " + tag + ">");

            // HEADFONT's value is copied into the FONT tag of each group heading.
            string nord = "<P><FONT SIZE=4 COLOR=red><B>Nord</B></FONT><BR>";
            string syd = "<P><FONT SIZE=4 COLOR=red><B>Syd</B></FONT><BR>";
            // Groups follow region order, and names are sorted within each group. In the filtered
            // list, Skagen is dropped, which leaves Bakke alone under Nord.
            Assert.Contains("<h1>Havne p&#229; &#198;r&#248;</h1>" + nord + Link(2, "Bakke") + "<BR>" + Link(5, "Skagen") + "<BR>"
                + syd + Link(3, "Anholt") + "<BR>" + Link(1, "&#198;r&#248;") + "<BR></body>", all);
            Assert.Contains("</h1>" + nord + Link(2, "Bakke") + "<BR>" + syd + Link(3, "Anholt") + "<BR>" + Link(1, "&#198;r&#248;") + "<BR></body>", filtered);
        }

        [Fact]
        public void APictureListShowsEachRegistrationsPictureInColumns()
        {
            var (themes, theme) = HavnTheme();
            // A picture path that starts with hdtheme: resolves to the theme's shared folder as a
            // file URL, and the backslashes after it are kept.
            string folder = "file://localhost/" + System.IO.Path.Combine(themes.Shared, "havn") + "\\p\\";

            string html = Page(themes, theme, "<#LISTREGISTRATIONS PICTUREFIELD=picture COLUMNS=3 ORDERBY=regid>");

            string Cell(int regId, string name) => "<TD VALIGN=\"TOP\" ALIGN=\"CENTER\"><A HREF=\"javascript:window.external.InvokeFromJSBrowseReg("
                + regId + ");\"><IMG BORDER=0 SRC=\"" + folder + regId + ".jpg\"></A><BR>" + name + "</TD>";
            string gap = "<TD WIDTH=\"25\">&nbsp;</TD>";
            // Pictures fill each row across, three to a row, with gaps 25 wide between cells but
            // not after the last one. The final short row is not padded.
            Assert.Contains("<TABLE BORDER=\"0\" CELLSPACING=\"0\" CELLPADDING=\"0\" ><TR>" + Cell(1, "&#198;r&#248;") + gap + Cell(2, "Bakke") + gap + Cell(3, "Anholt")
                + "</TR><TR>" + Cell(5, "Skagen") + "</TR></TABLE>", html);
        }

        [Fact]
        public void TemplatesAreReadFromTheThemeOrTheGlobalFolder()
        {
            var (themes, theme) = HavnTheme();

            // A template missing from the theme folder gives a null document rather than an
            // exception.
            var missing = new RegistrationListPageProducer(theme, "none.TPL", CustomPageProducer.DEFAULT_THEME_FILE_ENCODING_CODE, false, CssType.white, themes.Root);
            Assert.Null(missing.HTMLDoc);

            string global = Page(themes, theme, "<p><#LISTREGISTRATIONS ORDERBY=name></p>", global: true);
            // For this theme, the template read from gtheme renders both the title tag and the
            // list tag as nothing.
            Assert.EndsWith("<body><h1></h1><p></p></body></html>", global);
        }
    }
}
