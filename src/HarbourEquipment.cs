/*
 * Holds the harbour facility toggles a user picks for a harbour search and turns the active ones
 * into query text against HAVNELISTE. The constructor takes its feature list from
 * RegistrationPageProducer.CreateFeatureIcons. The select and where builders read each feature's
 * Field and IsActiveForSearch in list order, so the query always reflects the flags at the moment
 * it is built.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace WELNEVEL.LORRAVEX.Plugins.ThemesLib
{
    public class HarbourEquipment : INotifyPropertyChanged
    {
        private bool _miljoestation;
        private bool _apotek;
        private bool _bad;
        private bool _bank;
        private bool _el;
        private bool _frisor;
        private bool _handicap;
        private bool _toilet;
        private bool _vand;
        private bool _vaskem;
        private bool _cafe;
        private bool _camping;
        private bool _cykel;
        private bool _grill;
        private bool _legepl;
        private bool _restau;
        private bool _surf;
        private bool _info;
        private bool _kran;
        private bool _slip;
        private bool _varksted;
        private bool _benzin;
        private bool _gas;
        private bool _kiosk;
        private bool _proviant;
        private bool _bus;
        private bool _farge;
        private bool _post;
        private bool _tele;
        private bool _tog;

        private List<HavneFeatureIcon> _featureList;

        /// <summary>
        /// Assigned only by the constructor. The bulk activate and deactivate methods go through
        /// each item's setter, so bound views receive its change notifications.
        /// </summary>
        public List<HavneFeatureIcon> FeatureList
        {
            get { return _featureList; }
            private set { _featureList = value; }
        }

        public void DeactivateAllFeatures()
        {
            foreach (var r in FeatureList)
            {
                r.IsActiveForSearch = false;
            };
        }

        public void ActivateAllFeatures()
        {
            foreach (var r in FeatureList)
            {
                r.IsActiveForSearch = true;
            };
        }

        /// <summary>
        /// iconPath is handed on to build the icons, so the list exists before any search method
        /// runs.
        /// </summary>
        public HarbourEquipment(string iconPath)
        {
            _featureList = RegistrationPageProducer.CreateFeatureIcons(iconPath);
        }

        /// <summary>
        /// Selects every harbour while no feature is active; each active one's condition follows
        /// the WHERE.
        /// </summary>
        public string CreateSelectClause()
        {
            var selectClause = new StringBuilder(" SELECT * FROM HAVNELISTE WHERE (1 = 1)");
            selectClause.Append(this.CreateWhereClause());

            return selectClause.ToString();
        }

        /// <summary>
        /// Concatenates one condition per active feature, e.g. features with Field "Kran" and
        /// "Vand" both active give " AND ( Kran = -1) AND ( Vand = -1)"; with none active the
        /// result is empty.
        /// </summary>
        public string CreateWhereClause()
        {
            var whereClause = new StringBuilder();

            foreach (var r in FeatureList)
            {
                whereClause.Append(this.CreateCondition(r.Field, r.IsActiveForSearch));
            };

            return whereClause.ToString();
        }

        /// <summary>
        /// Returns a fixed, comma-separated column list with a leading and a trailing space, "
        /// Miljoestation, Apotek, ... Tog ", independent of FeatureList.
        /// </summary>
        public static string CreateFields()
        {
            var fields = new StringBuilder();

            fields.Append(" Miljoestation");
            fields.Append(", Apotek");
            fields.Append(", Bad");
            fields.Append(", Bank");
            fields.Append(", El");
            fields.Append(", Frisor");
            fields.Append(", Handicap");
            fields.Append(", Toilet");
            fields.Append(", Vand");
            fields.Append(", Vaskem");
            fields.Append(", Cafe");
            fields.Append(", Camping");
            fields.Append(", Cykel");
            fields.Append(", Grill");
            fields.Append(", Legepl");
            fields.Append(", Restau");
            fields.Append(", Surf");
            fields.Append(", Info");
            fields.Append(", Kran");
            fields.Append(", Slip");
            fields.Append(", Varksted");
            fields.Append(", Benzin");
            fields.Append(", Gas");
            fields.Append(", Kiosk");
            fields.Append(", Proviant");
            fields.Append(", Bus");
            fields.Append(", Farge");
            fields.Append(", Post");
            fields.Append(", Tele");
            fields.Append(", Tog ");

            return fields.ToString();
        }

        /// <summary>
        /// Returns " AND ( name = -1)" when value is true and an empty string otherwise; name is
        /// inserted as given, so it must be a column name.
        /// </summary>
        public string CreateCondition(string name, bool value)
        {
            var whereClause = new StringBuilder();

            if (value)
            {
                whereClause.AppendFormat(" AND ( {0} = -1)", name);
            }
            return whereClause.ToString();
        }

        public event PropertyChangedEventHandler PropertyChanged;

    }
}
