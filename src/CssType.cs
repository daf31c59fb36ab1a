/*
 * Two style choices, white and dark, stored as 0 and 1.
 */
namespace WELNEVEL.LORRAVEX.Plugins.ThemesLib
{
    public enum CssType
    {
        white,
        dark
    }
}
