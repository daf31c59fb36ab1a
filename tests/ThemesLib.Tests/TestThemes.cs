using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using WELNEVEL.LORRAVEX.Plugins.ThemesLib;

namespace ThemesLib.Tests
{
    /// <summary>
    /// Makes theme folders (theme.ini, a SQLite .mdb, templates) in a new temporary folder.
    /// </summary>
    internal sealed class TestThemes
    {
        public static readonly Encoding Latin1 = Encoding.GetEncoding(CustomPageProducer.DEFAULT_THEME_FILE_ENCODING_CODE);

        public string Root { get; } = Directory.CreateTempSubdirectory("themes").FullName;

        public string Shared => Path.Combine(Root, "shared");

        /// <summary>A theme folder under shared/ with theme.ini ([Theme] lines given) and its database from the SQL.</summary>
        public string Add(string name, string themeIni, params string[] sql)
        {
            string folder = Path.Combine(Shared, name);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "theme.ini"), "[Theme]\n" + themeIni + "\n", Latin1);
            if (sql.Length > 0)
            {
                Execute(Path.Combine(folder, name + ".mdb"), sql);
            }
            return folder;
        }

        public void Write(string path, string text)
        {
            string file = Path.Combine(Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text, Latin1);
        }

        public static void Execute(string dbFile, params string[] sql)
        {
            using var connection = new SqliteConnection("Data Source=" + dbFile + ";Pooling=False");
            connection.Open();
            foreach (string statement in sql)
            {
                using var command = connection.CreateCommand();
                command.CommandText = statement;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>The theme as the host opens it: found by ThemeReader, then loaded.</summary>
        public Theme Open(string name, int defaultSrs = 0)
        {
            ThemeInfo info = ThemeReader.LoadThemeInfos(Shared, null, Latin1).Single(t => t.ShortName == name);
            return new Theme(info.Folder, Root, defaultSrs, info);
        }
    }
}
