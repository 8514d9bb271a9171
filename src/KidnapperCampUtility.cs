/*
 * Maps a world site back to the kidnapping record whose rescueSite is that site, by a linear scan
 * of the world component's list. Both methods return null for a null site, a missing component or
 * no match, and if several records share a site the first in list order wins.
 * GetKidnappedPawnForSite returns only that record's pawn.
 */
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace Blackout
{
    public static class KidnapperCampUtility
    {
        public static Pawn GetKidnappedPawnForSite(Site site)
        {
            if (site == null)
                return null;

            // Find rescue quest for this site
            KidnappedWorldComponent manager = KidnappedWorldComponent.Instance;
            if (manager == null) return null;

            foreach (var data in manager.KidnappedPawns)
            {
                // A reference comparison, so only the exact Site object stored by
                // GenerateRescueQuest matches.
                if (data.rescueSite == site)
                {
                    return data.pawn;
                }
            }

            return null;
        }

        public static KidnappedPawnData GetDataForSite(Site site)
        {
            if (site == null)
                return null;

            KidnappedWorldComponent manager = KidnappedWorldComponent.Instance;
            if (manager == null) return null;

            foreach (var data in manager.KidnappedPawns)
            {
                if (data.rescueSite == site)
                {
                    return data;
                }
            }

            return null;
        }
    }
}
