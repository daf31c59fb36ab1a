using System;
using System.IO;
using WELNEVEL.LORRAVEX.Plugins.ThemesLib;
using Xunit;

namespace ThemesLib.Tests
{
    public class RegistrationPageTests
    {
        /// <summary>
        /// One template uses each tag form. Because descr holds CR LF LF between its two lines, the
        /// plain, HTML and plain-text outputs can be told apart.
        /// </summary>
        private const string Page = "<HTML><HEAD><TITLE><#REGFIELD FIELD=name></TITLE></HEAD><BODY>\n"
            + "plain:<#REGFIELD FIELD=descr>\n"
            + "html:<#REGFIELD \"FIELD=descr\" HTML=TRUE>\n"
            + "text:<#REGFIELD FIELD=descr PLAINTEXT=TRUE>\n"
            + "float:<#REGFIELD FIELD=depth FORMATFLOAT=0.00>\n"
            + "extern:<#REGFIELD FIELD=Esok.info KEYFIELD=esokid>\n"
            + "<HIDEONNULL FIELD=empty>hidden <#REGFIELD FIELD=empty></HIDEONNULL>\n"
            + "<HIDEONNULL FIELD=nodepth>no depth <#REGFIELD FIELD=nodepth FORMATFLOAT=0.00> m</HIDEONNULL>\n"
            + "<HIDEONNULL FIELD=Esok.info KEYFIELD=esokid>shown</HIDEONNULL>\n"
            + "<#REGGEOJUMP>\n"
            + "<img src=\"hdtheme:\\pictures\\a.jpg\"><a href=\"browse://Document=b.htm|Theme=fyr\">b</a>\n"
            + "</BODY></HTML>";

        private static (TestThemes, Theme) FyrTheme()
        {
            var themes = new TestThemes();
            // The nodepth column is added after the inserts, so it is NULL in every row. CoorLabel
            // comes back as System in the harbour map link, while REGGEOJUMP leaves SYSTEM empty.
            themes.Add("fyr", "Title=Fyr\nCoorLabel=u32_ed50",
                "CREATE TABLE reg (regid INTEGER, name TEXT, x REAL, y REAL, template TEXT, descr TEXT, depth REAL, empty TEXT, esokid INTEGER, havne_id INTEGER)",
                "INSERT INTO reg VALUES (1, 'Ørsund fyr', 10, 20, 'page.TPL', 'Hvid <i>fyr</i>' || char(13, 10, 10) || 'på næs', 2.5, '', 3, NULL)",
                "INSERT INTO reg VALUES (2, 'Skagen', 11, 21, 'missing.TPL', '', 0, '', 3, NULL)",
                "INSERT INTO reg VALUES (3, 'Skagen', 11, 21, 'page.htm', '', 0, '', 3, NULL)",
                "INSERT INTO reg VALUES (4, 'Skagen', 11, 21, 'other.vbs', '', 0, '', 3, NULL)",
                "INSERT INTO reg VALUES (5, 'Skagen', 11, 21, 'nofield.TPL', '', 0, '', 3, NULL)",
                "INSERT INTO reg VALUES (6, 'Østhavn', 12.5, 22, 'scripts\\havne.vbs', '', 0, '', 3, 17)",
                "INSERT INTO reg VALUES (7, 'Skagen', 11, 21, 'page.TPL', '', 0, '', 8, NULL)",
                "ALTER TABLE reg ADD COLUMN nodepth REAL",
                "CREATE TABLE Esok (esokid INTEGER, info TEXT)",
                "INSERT INTO Esok VALUES (3, 'Fra esok')",
                "CREATE TABLE Havneliste (Havne_Id INTEGER, x REAL, y REAL, foto1 TEXT, opr1 TEXT, plan TEXT, havnen TEXT, kran INTEGER, vand INTEGER)",
                "INSERT INTO Havneliste VALUES (16, 0, 0, 'no', '', '', 'Forkert', -1, -1)",
                "INSERT INTO Havneliste VALUES (17, 1, 2, '17_1', 'Ole', '17_p', 'Lille havn', -1, 0)");
            themes.Write("shared/fyr/page.TPL", Page);
            themes.Write("shared/fyr/nofield.TPL", "<#REGFIELD HTML=TRUE>");
            return (themes, themes.Open("fyr"));
        }

        [Fact]
        public void ATemplatePageHasItsTagsSectionsLinksAndStyleResolved()
        {
            var (themes, theme) = FyrTheme();
            string folder = Path.Combine(themes.Shared, "fyr");

            string html = new RegistrationPageProducer(theme, 1, CustomPageProducer.DEFAULT_THEME_FILE_ENCODING_CODE, CssType.dark, themes.Root).HTMLDoc;

            Assert.Contains("<TITLE>&#216;rsund fyr</TITLE>", html);
            // Plain and HTML output keep the stored markup and line breaks and escape only
            // non-ASCII. PLAINTEXT turns the CR LF LF run into a single P tag.
            Assert.Contains("plain:Hvid <i>fyr</i>\r\n\np&#229; n&#230;s\n", html);
            Assert.Contains("html:Hvid <i>fyr</i>\r\n\np&#229; n&#230;s\n", html);
            Assert.Contains("text:Hvid <i>fyr</i><P>p&#229; n&#230;s\n", html);
            // FORMATFLOAT is expected to follow the current culture, so the expected text is
            // formatted the same way.
            Assert.Contains("float:" + 2.5.ToString("0.00") + "\n", html);
            // A dotted field with KEYFIELD reads info from the Esok row whose esokid matches the
            // registration's esokid of 3.
            Assert.Contains("extern:Fra esok\n", html);
            // Both an empty string and a NULL count as null for HIDEONNULL, so both sections are
            // removed.
            Assert.DoesNotContain("hidden", html);
            Assert.DoesNotContain("no depth", html);
            Assert.Contains("\nshown\n", html);
            Assert.Contains("<#GEOJUMP \"X=10\" \"Y=20\" \"SYSTEM=\">", html);
            Assert.Contains("<img src=\"file://localhost/" + folder + "\\pictures\\a.jpg\">", html);
            Assert.Contains("<a href=\"javascript:window.external.InvokeFromJSBrowseDocument('fyr','b.htm', false)\">", html);
            // The base style is placed right after the opening HTML tag, followed by the dark
            // style.
            Assert.StartsWith("<HTML><head>" + CustomPageProducer.CSS_STYLE, html);
            Assert.Contains(CustomPageProducer.CSS_STYLE_DARK, html);

            // Registration 7 has esokid 8, which matches no Esok row, so the extern field renders
            // empty and its HIDEONNULL section is hidden.
            string unmatched = new RegistrationPageProducer(theme, 7, CustomPageProducer.DEFAULT_THEME_FILE_ENCODING_CODE, CssType.dark, themes.Root).HTMLDoc;
            Assert.Contains("extern:\n", unmatched);
            Assert.DoesNotContain("shown", unmatched);
        }

        [Fact]
        public void AHarbourPageComesFromRegJoinedWithHavneliste()
        {
            var (themes, theme) = FyrTheme();
            string folder = Path.Combine(themes.Shared, "fyr");

            // Registration 6 points at a .vbs script and has Havne_Id 17. Its page is expected to
            // use Havneliste row 17 only, so nothing from row 16 may appear.
            string html = new RegistrationPageProducer(theme, 6, CustomPageProducer.DEFAULT_THEME_FILE_ENCODING_CODE, CssType.white, themes.Root).HTMLDoc;

            Assert.Contains("<TITLE>&#216;sthavn</TITLE>", html);
            // The name links to a map jump at the reg row's x and y, with the theme's CoorLabel as
            // System.
            Assert.Contains("<A href=\"javascript:window.external.InvokeFromJSGeo('X=12.5|Y=22|System=u32_ed50')\"><b>&#216;sthavn</b></A>", html);
            // The photo comes from pictures\Havner under the foto1 name plus .jpg. The plan link
            // uses planer/Havner with forward slashes.
            Assert.Contains("<IMG BORDER=0 SRC=\"file://localhost/" + folder + "\\pictures\\Havner\\17_1.jpg\">", html);
            Assert.Contains("<b>Fotograferet:</b><br>Ole<p>", html);
            Assert.Contains("<A HREF=\"javascript:window.external.InvokeFromJSShellOpen('file://localhost/" + folder + "/planer/Havner/17_p.jpg')\">Vis havneplan</a>", html);
            Assert.Contains("<b>Havnen</b><br>Lille havn<p>", html);
            Assert.DoesNotContain("Forkert", html);
            // Each facility pictogram ends in 1 when its column is -1 and in 0 otherwise. The
            // Miljøstasjon pictogram, which has no column in the table, shows Nej.
            Assert.Contains("src=\"file://localhost/" + folder + "\\pictogra\\kran1.gif\" alt=\"Kran: Ja\"", html);
            Assert.Contains("src=\"file://localhost/" + folder + "\\pictogra\\vand0.gif\" alt=\"Drikkevann: Nej\"", html);
            Assert.Contains("alt=\"Milj&#248;stasjon: Nej\"", html);
        }

        [Fact]
        public void TemplatesThatCannotBeRenderedAreReported()
        {
            var (themes, theme) = FyrTheme();
            RegistrationPageProducer Page(int regId) =>
                new RegistrationPageProducer(theme, regId, CustomPageProducer.DEFAULT_THEME_FILE_ENCODING_CODE, CssType.white, themes.Root);

            // Assert.Throws needs the exact type Exception. A missing file, a template of another
            // type and a REGFIELD without FIELD all throw, while the unsupported other.vbs gives a
            // 404 page instead.
            Assert.Contains("missing.TPL\" does not exist", Assert.Throws<Exception>(() => Page(2)).Message);
            Assert.Contains("is not of type", Assert.Throws<Exception>(() => Page(3)).Message);
            Assert.Equal("<HTML><BODY><B>Error 404: Not supported page other.vbs</B></BODY></HTML>", Page(4).HTMLDoc);
            Assert.Contains("param FIELD missing", Assert.Throws<Exception>(() => Page(5)).Message);
        }
    }
}
