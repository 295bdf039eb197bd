/*
 * Keeps a fixed list of level XML files and sprite files marked as restricted, and answers whether
 * a given name falls within that list.
 */
using System;

namespace Snowboarder
{
    public static class TrialRestrictions
    {
        /// <summary>
        /// Scans the entries in order and stops at the first hit; a hit means the argument occurs
        /// anywhere inside an entry, so "33_chasm.xml" and the shorter "chasm.xml" both return
        /// true, while a full path that contains an entry returns false.
        /// </summary>
        public static bool fileIsRestricted(String file)
        {
            for (int i = 0; i < RestrictedFiles.Length; i++)
            {
                // IndexOf(string) is case-sensitive under the current culture, so a name differing
                // only in letter case is not counted as restricted.
                if (RestrictedFiles[i].IndexOf(file) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The field is public and not readonly, so fileIsRestricted checks whatever the array
        /// holds at the moment of each call.
        /// </summary>
        public static string[] RestrictedFiles =
        {
            "11_keep_it_smooth.xml",
            "15_ramps_and_rails.xml",
            "22_bigger_and_higher.xml",
            "25_step_up.xml",
            "33_chasm.xml",
            "36_blue_run.xml",
            "40_chasm.xml",
            "50_steep_start.xml",
            "60_lift_me_up.xml",
            "90_master_thesis.xml",
            "92_plinko.xml",
            "93_free_flight.xml",
            "HEAD-X-NORTHWIND.pixelsprite",
            "HEAD-X-QUILLFEN.pixelsprite",
            "HEAD-X-MAPLEJAY.pixelsprite",
            "HEAD-X-TINSELBOX.pixelsprite",
            "HEAD-X-ORBIT-LANTERN.pixelsprite",
            "HEAD-X-RIVET-KOI.pixelsprite",
            "HEAD-X-MARCUS-FENWICK.pixelsprite",
            "HEAD-X-DANA-HOLLOW.pixelsprite",
            "HEAD-X-PEBBLEFOX.pixelsprite",
            "HEAD-X-BIRCH-LANE.pixelsprite",
            "HEAD-X-ZIPWREN.pixelsprite",
            "HEAD-Y-SANTA.pixelsprite",
            "HEAD-Y-YETI.pixelsprite",
            "HEAD-Z-BEAR.pixelsprite",
            "HEAD-Z-PANDA.pixelsprite",
            "a_taxi.ragsprite",
            "m_quillfen.ragsprite",
            "m_maplejay.ragsprite",
            "m_marcus_fenwick.ragsprite",
            "m_pebblefox.ragsprite",
            "x_BikiniGirl.ragsprite",
            "x_santa.ragsprite",
            "x_yeti.ragsprite",
            "z_bear.ragsprite",
            "z_panda.ragsprite"
        };
    }
}
