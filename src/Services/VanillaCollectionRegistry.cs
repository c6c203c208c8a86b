/*
 * Exposes the game's static piece, comfort-piece, crafting-station and extension collections
 * through properties that read them on each access. It also holds the "ghost" layer index resolved
 * by Initialize.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RalsaLia.Services
{
    internal static class VanillaCollectionRegistry
    {
        internal static List<Piece> Pieces { get { return Piece.s_allPieces; } }
        internal static HashSet<Piece> ComfortPieces { get { return Piece.s_allComfortPieces; } }
        internal static List<CraftingStation> CraftingStations { get { return CraftingStation.m_allStations; } }
        internal static List<StationExtension> StationExtensions { get { return StationExtension.m_allExtensions; } }
        internal static int GhostLayer { get; private set; }

        internal static void Initialize()
        {
            // NameToLayer returns -1 if no layer has that name. Before Initialize, GhostLayer is
            // 0.
            GhostLayer = LayerMask.NameToLayer("ghost");
        }
    }
}
