/*
 * Supplies the lookup keys and the translation source for this library's localized strings. Each
 * constant's text matches a property name in the Resources class, so a key passed to the inherited
 * translator resolves to the matching resource entry. Provider builds a resx provider over
 * Resources, and Resource reports the namespace of the runtime type.
 */
namespace WELNEVEL.LORRAVEX.Plugins.ThemesLib {
    using WELNEVEL.LORRAVEX.Plugins.ThemesLib;
    using WELNEVEL.SystemEx.Localization;


    /// <summary>
    /// Helper class for loading strings
    /// </summary>
    public class TH : WELNEVEL.SystemEx.Localization.ATranslator<TH> 
    {


		public const string THEME_ENUM_SHARE = "THEME_ENUM_SHARE";

		public const string THEME_ENUM_USER = "THEME_ENUM_USER";

		public const string C_MILJOESTATION = "C_MILJOESTATION";

		public const string C_APOTEK = "C_APOTEK";

		public const string C_BAD = "C_BAD";

		public const string C_BANK = "C_BANK";

		public const string C_EL = "C_EL";

		public const string C_FRISOR = "C_FRISOR";

		public const string C_HANDICAP = "C_HANDICAP";

		public const string C_TOILET = "C_TOILET";

		public const string C_VAND = "C_VAND";

		public const string C_VASKEM = "C_VASKEM";

		public const string C_CAFE = "C_CAFE";

		public const string C_CAMPING = "C_CAMPING";

		public const string C_CYKEL = "C_CYKEL";

		public const string C_GRILL = "C_GRILL";

		public const string C_LEGEPL = "C_LEGEPL";

		public const string C_RESTAU = "C_RESTAU";

		public const string C_SURF = "C_SURF";

		public const string C_INFO = "C_INFO";

		public const string C_KRAN = "C_KRAN";

		public const string C_SLIP = "C_SLIP";

		public const string C_VARKSTED = "C_VARKSTED";

		public const string C_BENZIN = "C_BENZIN";

		public const string C_GAS = "C_GAS";

		public const string C_KIOSK = "C_KIOSK";

		public const string C_PROVIANT = "C_PROVIANT";

		public const string C_BUS = "C_BUS";

		public const string C_FARGE = "C_FARGE";

		public const string C_POST = "C_POST";

		public const string C_TELE = "C_TELE";

		public const string C_TOG = "C_TOG";
        /// <summary>
        /// Retorn the resource path
        /// </summary>
        public override string Resource
        {
            // Uses GetType, so a subclass in another namespace would report its own namespace, not
            // this one.
            get
            {
                return this.GetType().Namespace;
            }
        }
        /// <summary>
        /// Return the provide that the translator is using to retorn string
        /// </summary>
        public override ITranslationProvider Provider
        {
            get
            {
                // Creates a new provider on every read; nothing is cached here.
                return new ResxTranslationProvider(typeof(Resources));
            }
        }
    }
}
