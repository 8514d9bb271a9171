/*
 * Builds the rescue opportunity for a kidnapping. It checks the record, creates a kidnapper-camp site
 * owned by the kidnapping faction on a chosen world tile, adds the site to the world, stores it on
 * the record and sends a letter pointing at it. The tile search tries near the kidnapper
 * settlement closest to the player's home, then near the home itself, then any settlement tile for
 * the faction. The stored site is what GetDataForSite later matches when that site's map loads, so
 * the captive can be spawned there.
 */
using RimWorld;
using RimWorld.Planet;
using Verse;
using System.Linq;

namespace Blackout
{
    // Quest utilities for kidnapping rescue system
    public static class QuestUtility
    {
        /// <summary>
        /// Needs a record with its pawn and faction set; otherwise it logs an error and returns
        /// without touching the record.
        /// </summary>
        public static void GenerateRescueQuest(KidnappedPawnData data)
        {
            if (data == null || data.pawn == null || data.kidnappingFaction == null)
            {
                Log.Error("[Kidnapped] Cannot generate rescue quest - invalid data");
                return;
            }

            // Create a persistent world encounter site (like bandit camps)
            Site site = GenerateRescueSite(data);
            if (site == null)
            {
                Log.Error("[Kidnapped] Failed to generate rescue site");
                return;
            }

            // This link from record to site is what lets Patch_Map_FinalizeInit find the captive
            // when the camp map is generated.
            data.rescueSite = site;

            // Create quest
            Quest quest = GenerateQuest(data, site);
            data.rescueQuest = quest;

            // Send letter to player about rescue opportunity
            SendKidnappingLetter(data, site);
        }

        private static Site GenerateRescueSite(KidnappedPawnData data)
        {
            // Find a suitable tile near player colony
            int tile = FindSuitableTile(data.kidnappingFaction);
            // -1 is FindSuitableTile's value for "no tile found"; in that case no site is made and
            // the caller logs a second error.
            if (tile == -1)
            {
                Log.Error("[Kidnapped] Could not find suitable tile for rescue site");
                return null;
            }

            // Create site with the kidnapper camp layout
            Site site = SiteMaker.MakeSite(SF_SitePartDefOf.SF_KidnapperCamp, tile, data.kidnappingFaction, true, StorytellerUtility.DefaultThreatPointsNow(Find.AnyPlayerHomeMap));
            // The site's threat points come from whichever player home map Find.AnyPlayerHomeMap
            // returns at this moment.
            if (site == null)
            {
                return null;
            }

            // Add site to world
            Find.WorldObjects.Add(site);
            
            return site;
        }

        private static int FindSuitableTile(Faction faction)
        {
            // Get player home map tile (more robust than just homeSettlements)
            int playerTile = Find.AnyPlayerHomeMap?.Tile ?? -1;
            // Without a player home map there is no reference point, so no tile and no site are
            // produced.
            if (playerTile == -1)
            {
                return -1;
            }
            
            // Find tiles near other faction settlements first (raid routes), then fall back to near player
            var kidnapperSettlements = Find.WorldObjects.Settlements.Where(s => s.Faction == faction).ToList();
            
            // Prefer raid origin route - try multiple times to get different tiles
            if (kidnapperSettlements.Count > 0 && 
                TryFindTileNear(kidnapperSettlements.OrderBy(s => Find.WorldGrid.ApproxDistanceInTiles(s.Tile, playerTile)).First().Tile, 5, 15, out int tileNearSettlement))
            {
                // This tile lies 5 to 15 tiles from the kidnapping faction's settlement that is
                // nearest the player's home.
                return tileNearSettlement;
            }

            // Fall back to near player colony
            if (TryFindTileNear(playerTile, 10, 30, out int tileNearPlayer))
            {
                // This ring is wider and further out than the settlement ring: 10 to 30 tiles from
                // the player's home.
                return tileNearPlayer;
            }

            // Last resort: any valid tile
            return TileFinder.RandomSettlementTileFor(faction);
        }

        /// <summary>
        /// Samples up to 100 uniformly random tile ids and accepts the first one that is in bounds,
        /// has no world object, is valid for a new settlement and lies within minDist to maxDist of
        /// rootTile, both ends inclusive. For example, with 5 and 15, a tile at distance 12 is
        /// accepted and one at 16 is rejected. After 100 misses it returns false and result stays
        /// -1.
        /// </summary>
        private static bool TryFindTileNear(int rootTile, int minDist, int maxDist, out int result)
        {
            result = -1;
            
            for (int i = 0; i < 100; i++)
            {
                int tile = Rand.Range(0, Find.WorldGrid.TilesCount);
                if (Find.WorldGrid.InBounds(tile))
                {
                    // The int converts implicitly to PlanetTile for the world-object and
                    // settlement checks, while the distance check below uses the raw int.
                    if (!Find.WorldObjects.AnyWorldObjectAt(tile) && 
                        TileFinder.IsValidTileForNewSettlement(tile))
                    {
                        float dist = Find.WorldGrid.ApproxDistanceInTiles(rootTile, tile);
                        if (dist >= minDist && dist <= maxDist)
                        {
                            result = tile;
                            return true;
                        }
                    }
                }
            }
            
            return false;
        }

        /// <summary>
        /// The quest fails when its captive is killed; its signal tags carry the quest's id.
        /// </summary>
        private static Quest GenerateQuest(KidnappedPawnData data, Site site)
        {
            Quest quest = Quest.MakeRaw();
            quest.name = "RescueQuestName".Translate(data.pawn.Named("PAWN"));
            string initiated = "Quest" + quest.id + ".Initiated";
            string captiveKilled = "Quest" + quest.id + ".CaptiveKilled";
            quest.AddPart(new QuestPart_PawnKilled { pawn = data.pawn, inSignal = initiated, outSignal = captiveKilled });
            quest.AddPart(new QuestPart_SiteExists { site = site, inSignal = initiated });
            quest.AddPart(new QuestPart_QuestEnd { inSignal = captiveKilled, outcome = QuestEndOutcome.Fail });
            Find.QuestManager.Add(quest);
            return quest;
        }

        /// <summary>
        /// The translation key receives the pawn and faction as the named arguments PAWN and
        /// FACTION, and the letter's look target is the new site.
        /// </summary>
        private static void SendKidnappingLetter(KidnappedPawnData data, Site site)
        {
            string letterLabel = "LetterLabelColonistKidnapped".Translate();
            string letterText = "LetterColonistKidnapped".Translate(data.pawn.Named("PAWN"), data.kidnappingFaction.Named("FACTION"));
            
            Find.LetterStack.ReceiveLetter(
                letterLabel,
                letterText,
                LetterDefOf.NegativeEvent,
                new LookTargets(site),
                data.kidnappingFaction
            );
        }
    }
}
