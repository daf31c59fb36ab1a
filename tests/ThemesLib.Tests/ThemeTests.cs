/*
 * Tests Theme, its database and RegistrationList on SQLite theme databases made by TestThemes. The
 * tests cover loading registrations, choosing the SRS from CoorLabel, building shapes from the
 * lines table, filtering, merging place names from several themes into one table, localized names
 * and database errors. The Theme helper gives each theme the same three reg rows, plus four lines
 * rows unless withLines is false.
 */
using System.ComponentModel;
using System.Data;
using System.Linq;
using WELNEVEL.LORRAVEX.Plugins.ThemesLib;
using WELNEVEL.SystemEx.Localization;
using Xunit;

namespace ThemesLib.Tests
{
    public class ThemeTests
    {
        private const string RegTable = "CREATE TABLE reg (regid INTEGER, name TEXT, x REAL, y REAL, template TEXT, kind TEXT)";

        /// <summary>
        /// With withLines false the lines table is left out, so tests can check shapes and HasTable
        /// without it.
        /// </summary>
        private static string Theme(TestThemes themes, string name, string coorLabel, bool withLines = true)
        {
            var sql = new System.Collections.Generic.List<string>
            {
                RegTable,
                "INSERT INTO reg VALUES (1, 'Ørsund', 10, 20, 'a.TPL', 'fyr'), (2, 'Bakken ', 30, 40, 'a.TPL', 'havn'), (3, 'Aa', 50, 60, 'a.TPL', 'fyr')"
            };
            if (withLines)
            {
                sql.Add("CREATE TABLE lines (regid INTEGER, x REAL, y REAL)");
                // Three rows belong to regid 2, with a regid 1 row between them, so the shape
                // tests show that only matching rows are taken and kept in insertion order; regid
                // 3 has no rows.
                sql.Add("INSERT INTO lines VALUES (2, 1.5, 2.5), (1, 9, 9), (2, 3.5, 4.5), (2, 5.5, 6.5)");
            }
            return themes.Add(name, "Title=" + name + "\nCoorLabel=" + coorLabel, sql.ToArray());
        }

        [Fact]
        public void OpeningAThemeLoadsItsRegistrationsAndPicksTheSrsFromTheCoorLabel()
        {
            var themes = new TestThemes();
            Theme(themes, "ed", "u32_ed50");
            Theme(themes, "wgs", "U32_WGS84");
            Theme(themes, "other", "u33", withLines: false);

            Theme ed = themes.Open("ed", 4326);
            // The rows were inserted as Ørsund, Bakken, Aa, so this order shows RegTable is sorted
            // by name; the trailing space of Bakken is kept.
            Assert.Equal(new[] { "Aa", "Bakken ", "Ørsund" }, ed.RegTable.AsEnumerable().Select(r => r.Field<string>("name")));
            // The CoorLabel decides the SRS: u32_ed50 gives 23032 and U32_WGS84 gives 32632, while
            // u33 matches neither and keeps the defaultSrs passed to Open, 4326.
            Assert.Equal(23032, ed.SRS);
            Assert.Equal(32632, themes.Open("wgs", 4326).SRS);

            Theme other = themes.Open("other", 4326);
            Assert.Equal(4326, other.SRS);
            Assert.Equal(3, other.RegTable.Rows.Count);
            Assert.False(other.ThemeDatabase.HasTable("lines"));
        }

        [Fact]
        public void ShapesFollowTheLinesRowsOfTheRegistrationInOrder()
        {
            var themes = new TestThemes();
            Theme(themes, "t", "u32_ed50");
            Theme theme = themes.Open("t");

            var line = theme.GetLineShape(2);
            Assert.Equal(new[] { (1.5, 2.5), (3.5, 4.5), (5.5, 6.5) }, line.Vertices.Select(v => (v.X, v.Y)));
            var area = theme.GetAreaShape(2);
            // The outer ring has exactly the line's three vertices, with no closing point added.
            Assert.Equal(line.Vertices, area.OuterRing.Vertices);

            // A registration with no lines rows, or a theme with no lines table, gives null for
            // both shapes instead of an error.
            Assert.Null(theme.GetLineShape(3));
            Assert.Null(theme.GetAreaShape(3));

            Theme(themes, "nolines", "u32_ed50", withLines: false);
            Theme noLines = themes.Open("nolines");
            Assert.Null(noLines.GetLineShape(2));
            Assert.Null(noLines.GetAreaShape(2));
        }

        [Fact]
        public void LoadRegistrationFiltersAndOrders()
        {
            var themes = new TestThemes();
            Theme(themes, "t", "u32_ed50");
            var list = new RegistrationList(themes.Open("t"), "list.TPL");

            // The filter and sort strings are applied to the reg rows; with name DESC, the two fyr
            // rows come back as Ørsund before Aa.
            var items = list.LoadRegistration("kind = 'fyr'", null, "name DESC");

            Assert.Equal(new[] { (1, "Ørsund"), (3, "Aa") }, items.Select(i => (i.RegId, i.Name)));
            // The returned list is also kept on the instance as RegistrationItems, as the same
            // object.
            Assert.Same(items, list.RegistrationItems);
        }

        [Fact]
        public void FillSimpleDataTableAddsEveryThemesPlaceNamesToOneTable()
        {
            var themes = new TestThemes();
            Theme(themes, "one", "u32_ed50");
            themes.Add("two", "Title=two", RegTable, "INSERT INTO reg VALUES (7, '  Havn ', 1, 2, 'a.TPL', 'havn')");
            var table = new DataTable();

            // Both calls fill the same initially empty table, which ends with one set of columns
            // and 3 + 1 = 4 rows.
            themes.Open("one").ThemeDatabase.FillSimpleDataTable(table, "one");
            themes.Open("two").ThemeDatabase.FillSimpleDataTable(table, "two \"quoted\"");

            Assert.Equal(new[] { "regid", "name", "x", "y", "thmName" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(4, table.Rows.Count);
            DataRow last = table.Rows[3];
            // Names are trimmed ('  Havn ' becomes Havn, 'Bakken ' becomes Bakken), while the
            // theme name goes into thmName unchanged, quotes included.
            Assert.Equal((7, "Havn", 1.0, 2.0, "two \"quoted\""),
                (last.Field<int>("regid"), last.Field<string>("name"), last.Field<double>("x"), last.Field<double>("y"), last.Field<string>("thmName")));
            Assert.Equal("Bakken", table.Rows[1]["name"]);
        }

        [Fact]
        public void NamesAreLocalizedFromTheResources()
        {
            var description = (DescriptionAttribute)typeof(ThemeTypeEnum).GetField(nameof(ThemeTypeEnum.user))
                .GetCustomAttributes(typeof(DescriptionAttribute), false).Single();

            Assert.Equal("Min utgave", description.Description);
            Assert.Equal("Café", ATranslator<TH>.Localise(TH.C_CAFE));
        }

        [Fact]
        public void DatabaseFailuresReachTheCaller()
        {
            var themes = new TestThemes();
            themes.Add("nodb", "Title=nodb");
            // Add with no SQL makes no .mdb, so Open throws OleDbException and must not create the
            // file while trying.
            Assert.Throws<System.Data.OleDb.OleDbException>(() => themes.Open("nodb"));
            Assert.False(System.IO.File.Exists(System.IO.Path.Combine(themes.Shared, "nodb", "nodb.mdb")));

            Theme(themes, "t", "u32_ed50");
            Theme theme = themes.Open("t");
            // A query on a missing table in an opened theme also reaches the caller as an
            // OleDbException.
            Assert.Throws<System.Data.OleDb.OleDbException>(() => theme.ThemeDatabase.LoadData("SELECT * FROM nosuchtable", "nosuchtable"));
        }
    }
}
