using WELNEVEL.SystemEx.Localization;

namespace WELNEVEL.LORRAVEX.Plugins.ThemesLib
{
    /// <summary>
    /// Type of theme
    /// </summary>
    public enum ThemeTypeEnum
    {
        /// <summary>
        /// Shared theme, from the shared folder
        /// </summary>
        [LocalizedDescriptionAttribute("THEME_ENUM_SHARE", typeof(TH))]
        share = 0,
        /// <summary>
        /// Personal theme, from the user's own folder
        /// </summary>
        [LocalizedDescriptionAttribute("THEME_ENUM_USER", typeof(TH))]
        user = 1
    }
}
