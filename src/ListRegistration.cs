/*
 * Pairs a registration id with its name; the constructor leaves Group unset.
 */
namespace WELNEVEL.LORRAVEX.Plugins.ThemesLib
{
    public class ListRegistration
    {
        public int RegId { get; set; }
        public string Name { get; set; }
        public string Group { get; set; }

        public ListRegistration(int regId, string name)
        {
            RegId = regId;
            Name = name;
        }
    }
}
