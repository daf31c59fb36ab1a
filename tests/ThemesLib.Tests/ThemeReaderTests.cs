/*
 * Tests ThemeReader on theme folders that TestThemes builds in a fresh temporary root. The tests
 * cover listing shared and personal themes and parsing their theme.ini, exporting a theme to a zip
 * and importing it elsewhere, and refusing a zip entry that climbs out of the target. Each test
 * makes its own TestThemes, so no state is shared between tests.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Ionic.Zip;
using WELNEVEL.LORRAVEX.Plugins.ThemesLib;
using Xunit;

namespace ThemesLib.Tests
{
    public class ThemeReaderTests
    {
        [Fact]
        public void LoadThemeInfosReadsPersonalThemesFirstAndHidesSharedOnesOfTheSameName()
        {
            var themes = new TestThemes();
            string personal = Path.Combine(themes.Root, "personal");
            themes.Add("HAVN", "Title=Shared havn");
            themes.Add("meteorol", "Title=Vejr");
            // Every theme.ini field is set here, including an [Icons] section, so the asserts
            // below can check each parsed value; the title holds a non-ASCII letter written in
            // Latin1.
            themes.Add("fyr", "Title=Fyr og b\u00e5ker\nId=12\nVersion=3\nReadOnly=false\nPartialUpdate=True\nCoorLabel=u32_ed50\n"
                + "[Icons]\nGeoJump=geo.gif\nVideo=video.gif\nSound=sound.gif");
            // A folder without theme.ini must not be listed, which is why only three names are
            // expected below.
            Directory.CreateDirectory(Path.Combine(themes.Shared, "no-ini"));

            var first = ThemeReader.LoadThemeInfos(themes.Shared, personal, TestThemes.Latin1);

            // The personal folder did not exist before the call, so LoadThemeInfos is expected to
            // create it.
            Assert.True(Directory.Exists(personal));
            Assert.Equal(new[] { "fyr", "HAVN", "meteorol" }, first.Select(t => t.ShortName).OrderBy(n => n));
            ThemeInfo fyr = first.Single(t => t.ShortName == "fyr");
            Assert.Equal(("Fyr og b\u00e5ker", 12, 3, false, true, "u32_ed50"), (fyr.Title, fyr.Id, fyr.Version, fyr.ReadOnly, fyr.PartialUpdate, fyr.CoorLabel));
            Assert.Equal(("geo.gif", "video.gif", "sound.gif"), (fyr.GeoJumpIconFileName, fyr.VideoIconFileName, fyr.SoundIconFileName));
            Assert.Equal((ThemeTypeEnum.share, Path.Combine(themes.Shared, "fyr")), (fyr.ThemeType, fyr.Folder));
            Assert.Equal(Path.Combine(themes.Shared, "fyr", "theme.bmp"), fyr.GetIconPath);
            Assert.True(fyr.IsActiveForSearch);
            Assert.False(first.Single(t => t.ShortName == "meteorol").IsActiveForSearch);

            // The section and key names are lower case, and the folder is named Havn rather than
            // HAVN; the personal theme is still expected to be read and to hide the shared HAVN,
            // so names are compared without case.
            Directory.CreateDirectory(Path.Combine(personal, "Havn"));
            File.WriteAllText(Path.Combine(personal, "Havn", "theme.ini"), "[theme]\ntitle=Min havn\n");
            Directory.CreateDirectory(Path.Combine(personal, "Bad"));
            File.WriteAllText(Path.Combine(personal, "Bad", "theme.ini"), "[theme]\nReadOnly=1\n");
            var second = ThemeReader.LoadThemeInfos(themes.Shared, personal, TestThemes.Latin1);

            // Three results: personal Havn first, then shared fyr and meteorol; shared HAVN is
            // hidden, and Bad, whose ini has ReadOnly=1 and no title, is not listed.
            Assert.Equal(3, second.Count);
            ThemeInfo havn = second[0];
            // This ini sets neither ReadOnly nor PartialUpdate, so these are the values used when
            // the keys are absent.
            Assert.Equal(("Min havn", ThemeTypeEnum.user, true, false), (havn.Title, havn.ThemeType, havn.ReadOnly, havn.PartialUpdate));
        }

        [Fact]
        public void AnExportedThemeIsFoundAndImported()
        {
            var themes = new TestThemes();
            string folder = themes.Add("havn", "Title=Havn");
            themes.Write("shared/havn/pictures/Havner/1_1.jpg", "jpg");
            ThemeInfo info = ThemeReader.LoadThemeInfos(themes.Shared, null, TestThemes.Latin1).Single();
            string zip = Path.Combine(themes.Root, "havn.zip");

            Assert.True(ThemeReader.ExportTheme(info, zip));

            // The theme name is read from the zip and checked against the given folder: true for
            // shared, where havn still is, false for the empty target.
            Assert.True(ThemeReader.ImportedThemeExist(zip, themes.Shared, out string name));
            Assert.Equal("havn", name);
            string target = Path.Combine(themes.Root, "imported");
            Directory.CreateDirectory(target);
            Assert.False(ThemeReader.ImportedThemeExist(zip, target, out _));

            Assert.True(ThemeReader.ImportTheme(zip, target));
            Assert.Equal("[Theme]\nTitle=Havn\n", File.ReadAllText(Path.Combine(target, "havn", "theme.ini")));
            Assert.Equal("jpg", File.ReadAllText(Path.Combine(target, "havn", "pictures", "Havner", "1_1.jpg")));
        }

        [Fact]
        public void ImportRefusesAnEntryOutsideTheTargetAndWritesNothing()
        {
            var themes = new TestThemes();
            string zip = Path.Combine(themes.Root, "evil.zip");
            using (ZipArchive archive = System.IO.Compression.ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(archive.CreateEntry("havn/theme.ini").Open())) writer.Write("[Theme]");
                using (var writer = new StreamWriter(archive.CreateEntry("../x.txt").Open())) writer.Write("x");
            }
            string target = Path.Combine(themes.Root, "target");
            Directory.CreateDirectory(target);

            // The valid havn/theme.ini entry comes first in the zip, yet nothing is written, so
            // entry paths are checked before extraction starts; the error is Ionic's ZipException
            // although the zip was made with System.IO.Compression.
            Assert.Throws<ZipException>(() => ThemeReader.ImportTheme(zip, target));
            Assert.Empty(Directory.EnumerateFileSystemEntries(target));
            Assert.False(File.Exists(Path.Combine(themes.Root, "x.txt")));
        }
    }
}
