/*
 * These tests check the harbour facility filter and its icon objects. Each facility marked active
 * for search adds one AND condition to the where clause, with the terms in FeatureList order. The
 * select built from that clause narrows a HAVNELISTE table to the harbours that have every active
 * facility. Toggling a facility raises change notifications for its state and for both icon names.
 * Its icon paths sit under the folder given to the constructor.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using WELNEVEL.LORRAVEX.Plugins.ThemesLib;
using Xunit;

namespace ThemesLib.Tests
{
    public class HarbourEquipmentTests
    {
        /// <summary>
        /// Single throws unless exactly one facility has the field, so a missing or repeated field
        /// fails the test at this point.
        /// </summary>
        private static HavneFeatureIcon Feature(HarbourEquipment equipment, string field) => equipment.FeatureList.Single(f => f.Field == field);

        [Fact]
        public void TheWhereClauseHasTheActiveFacilitiesInListOrder()
        {
            var equipment = new HarbourEquipment("icons");
            // With nothing active, the clause is empty rather than a bare AND.
            Assert.Equal("", equipment.CreateWhereClause());

            Feature(equipment, "vand").IsActiveForSearch = true;
            Assert.Equal(" AND ( vand = -1)", equipment.CreateWhereClause());

            Feature(equipment, "kran").IsActiveForSearch = true;
            Assert.Equal(" AND ( vand = -1) AND ( kran = -1)", equipment.CreateWhereClause());

            equipment.ActivateAllFeatures();
            Assert.All(equipment.FeatureList, f => Assert.True(f.IsActiveForSearch));
            // With every facility active, there is one term per facility, and the terms follow
            // FeatureList order.
            Assert.Equal(string.Concat(equipment.FeatureList.Select(f => " AND ( " + f.Field + " = -1)")), equipment.CreateWhereClause());
            equipment.DeactivateAllFeatures();
            Assert.All(equipment.FeatureList, f => Assert.True(f.IsNotActiveForSearch));
            Assert.Equal("", equipment.CreateWhereClause());
        }

        [Fact]
        public void TheSelectFindsTheHarboursThatHaveEveryActiveFacility()
        {
            var themes = new TestThemes();
            themes.Add("havne", "Title=Havne",
                "CREATE TABLE reg (regid INTEGER, name TEXT)",
                "CREATE TABLE HAVNELISTE (Havne_Id INTEGER, navn TEXT, kran INTEGER, vand INTEGER)",
                "INSERT INTO HAVNELISTE VALUES (1, 'Begge', -1, -1), (2, 'Kran', -1, 0), (3, 'Vand', 0, -1), (4, 'Ingen', 0, 0)");
            LoaderMDB database = themes.Open("havne").ThemeDatabase;
            var equipment = new HarbourEquipment("icons");
            // The local function runs the select again on each call, so each assertion sees the
            // facilities that are active at that moment.
            IEnumerable<string> Harbours() =>
                database.LoadData(equipment.CreateSelectClause(), "HAVNELISTE").Tables["HAVNELISTE"].AsEnumerable().Select(r => r.Field<string>("navn"));

            Assert.Equal(new[] { "Begge", "Kran", "Vand", "Ingen" }, Harbours());
            Feature(equipment, "kran").IsActiveForSearch = true;
            Feature(equipment, "vand").IsActiveForSearch = true;
            // Only Begge has -1 in both kran and vand, so Kran and Vand, which have one facility
            // each, drop out with Ingen.
            Assert.Equal(new[] { "Begge" }, Harbours());
        }

        [Fact]
        public void AFacilityAnnouncesItsStateAndShowsTheMatchingIcon()
        {
            var icon = Feature(new HarbourEquipment("icons"), "cafe");
            var changed = new List<string>();
            // The handler checks that the sender is the icon itself and records the property names
            // in the order they are raised.
            icon.PropertyChanged += (sender, e) => { Assert.Same(icon, sender); changed.Add(e.PropertyName); };

            icon.IsActiveForSearch = true;

            // A single toggle raises four notifications in this order: the state pair first, then
            // the off and on icon names.
            Assert.Equal(new[] { "IsActiveForSearch", "IsNotActiveForSearch", "IconFileNameOff", "IconFileNameOn" }, changed);
            Assert.Equal("Caf\u00e9", icon.Title);
            // The on icon ends in 1 and the off icon in 0, both under the folder passed to the
            // constructor.
            Assert.Equal(Path.Combine("icons", "kaffe1.gif"), icon.IconFileNameOn);
            Assert.Equal(Path.Combine("icons", "kaffe0.gif"), icon.IconFileNameOff);
        }
    }
}
