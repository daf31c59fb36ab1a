using WELNEVEL.SystemEx.Localization;

namespace WELNEVEL.LORRAVEX.Plugins.ThemesLib
{
    /// <summary>
    /// 棰樺瀷
    /// </summary>
    public enum ThemeTypeEnum
    {
        /// <summary>
        /// 鍏变韩妯℃澘<br/>
        /// share
        /// </summary>
        [LocalizedDescriptionAttribute("THEME_ENUM_SHARE", typeof(TH))]
        share = 0,
        /// <summary>
        /// 涓汉妯℃澘<br/>
        /// user
        /// </summary>
        [LocalizedDescriptionAttribute("THEME_ENUM_USER", typeof(TH))]
        user = 1
    }
}
