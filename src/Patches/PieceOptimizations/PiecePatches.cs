/*
 * Replaces Piece.GetAllPiecesInRadius and GetAllComfortPiecesInRadius with loops over the piece
 * collections held by VanillaCollectionRegistry. The loops compare squared distances, so no square
 * root is taken per piece. Both prefixes append matches to the caller's list without clearing it
 * and skip null pieces and pieces on the ghost layer. Each falls back to the original when its
 * gate is off or when its source collection or the output list is null.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using RalsaLia.Core;
using RalsaLia.Services;
using UnityEngine;

namespace RalsaLia.Patches.PieceOptimizations
{
    internal static class PiecePatches
    {
        private static PatchRuntimeGate allPiecesGate;
        private static PatchRuntimeGate comfortPiecesGate;

        internal static void Install(PatchInstaller installer)
        {
            allPiecesGate = installer.Install(
                "Piece.GetAllPiecesInRadius squared-distance query",
                AccessTools.Method(typeof(Piece), "GetAllPiecesInRadius",
                    new Type[] { typeof(Vector3), typeof(float), typeof(List<Piece>) }),
                AccessTools.Method(typeof(PiecePatches), nameof(AllPiecesPrefix)),
                null,
                Launch.Settings.PieceSquaredDistanceQueries,
                true,
                false,
                null);

            comfortPiecesGate = installer.Install(
                "Piece.GetAllComfortPiecesInRadius squared-distance query",
                AccessTools.Method(typeof(Piece), "GetAllComfortPiecesInRadius",
                    new Type[] { typeof(Vector3), typeof(float), typeof(List<Piece>) }),
                AccessTools.Method(typeof(PiecePatches), nameof(ComfortPiecesPrefix)),
                null,
                Launch.Settings.PieceSquaredDistanceQueries,
                true,
                false,
                null);
        }

        private static bool AllPiecesPrefix(Vector3 p, float radius, List<Piece> pieces)
        {
            var all = VanillaCollectionRegistry.Pieces;
            if (allPiecesGate == null || !allPiecesGate.Enabled || all == null || pieces == null)
                return true;
            // A NaN radius fails radius > 0f, so zero, negative and NaN radii all return with
            // nothing added and the original skipped.
            if (!(radius > 0f) || float.IsNaN(radius))
                return false;

            // Strict less-than keeps pieces on the boundary out. With radius 10, r2 is 100: a
            // piece 9.9 away gives 98.01 and is added, while one exactly 10 away gives 100 and is
            // not.
            float r2 = radius * radius;
            int ghost = VanillaCollectionRegistry.GhostLayer;
            for (int i = 0; i < all.Count; i++)
            {
                Piece piece = all[i];
                if (piece == null || piece.gameObject.layer == ghost)
                    continue;
                if ((piece.transform.position - p).sqrMagnitude < r2)
                    pieces.Add(piece);
            }
            // Counted once per query that this prefix answers, however many pieces it adds.
            RuntimeStats.Inc(ref RuntimeStats.PieceQueryReplacements);
            return false;
        }

        /// <summary>
        /// Follows the same rules as AllPiecesPrefix, but reads the comfort collection and has its
        /// own gate.
        /// </summary>
        private static bool ComfortPiecesPrefix(Vector3 p, float radius, List<Piece> pieces)
        {
            var comfort = VanillaCollectionRegistry.ComfortPieces;
            if (comfortPiecesGate == null || !comfortPiecesGate.Enabled || comfort == null || pieces == null)
                return true;
            if (!(radius > 0f) || float.IsNaN(radius))
                return false;

            float r2 = radius * radius;
            int ghost = VanillaCollectionRegistry.GhostLayer;
            foreach (Piece piece in comfort)
            {
                if (piece == null || piece.gameObject.layer == ghost)
                    continue;
                if ((piece.transform.position - p).sqrMagnitude < r2)
                    pieces.Add(piece);
            }
            RuntimeStats.Inc(ref RuntimeStats.PieceQueryReplacements);
            return false;
        }
    }
}
