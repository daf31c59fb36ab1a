// Does the host program's part: lists the installed themes, opens each one, prints its
// registrations and the page of the first of them.
using System;
using System.Text;
using WELNEVEL.LORRAVEX.Plugins.ThemesLib;

// With no shared folder given, the program prints its usage and returns 1 before any theme is
// read.
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: Example <shared themes folder> [<personal themes folder>]");
    return 1;
}
string sharedPath = args[0];
// The personal folder is optional and is passed on as null when it is not given.
string userPath = args.Length > 1 ? args[1] : null;
Encoding encoding = Encoding.GetEncoding(CustomPageProducer.DEFAULT_THEME_FILE_ENCODING_CODE);

foreach (ThemeInfo info in ThemeReader.LoadThemeInfos(sharedPath, userPath, encoding))
{
    var theme = new Theme(info.Folder, sharedPath, 0, info);
    Console.WriteLine($"{info.Title} ({info.ShortName}, {info.ThemeType}, version {info.Version}, SRS {theme.SRS})");

    var registrations = new RegistrationList(theme, null).LoadRegistration(null, null, Theme.REGTABLE_FIELD_NAME);
    // Each registration is printed indented under its theme's title line, before that theme's
    // page.
    foreach (ListRegistration registration in registrations)
    {
        Console.WriteLine($"  {registration.RegId}: {registration.Name}");
    }
    // Only a theme with at least one registration gets a page, built for its first registration in
    // the white style.
    if (registrations.Count > 0)
    {
        var page = new RegistrationPageProducer(theme, registrations[0].RegId, CustomPageProducer.DEFAULT_THEME_FILE_ENCODING_CODE, CssType.white, sharedPath);
        Console.WriteLine(page.HTMLDoc);
    }
}
return 0;
