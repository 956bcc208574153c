// Stand-in for the LookingGlass plug-in: its proc coefficient tables, which other plug-ins fill by
// skill name token and which its skill tooltips read.
using System.Collections.Generic;
using BepInEx;

namespace LookingGlass
{
    [BepInPlugin("droppod.lookingglass", "LookingGlass", "1.0.0")]
    public sealed class LookingGlassPlugin : BaseUnityPlugin { }
}

namespace LookingGlass.ItemStatsNameSpace
{
    public static class ProcCoefficientData
    {
        /// <summary>Proc coefficient by skill name token.</summary>
        public static Dictionary<string, float> skills = new Dictionary<string, float>();
        /// <summary>Extra tooltip text by skill name token.</summary>
        public static Dictionary<string, string> skillsAdditional = new Dictionary<string, string>();
    }
}
