/*
 * Plain serializable data classes that hold saved state: one root object with a format version and
 * three lists of records, for buried items, memos and carried pocket items, each memo and carried
 * record holding a SteamId string. The classes have public fields and constants only, with no
 * behaviour. A new root starts with empty lists, several string fields start empty rather than
 * null, and the three float multipliers on a buried item start at 1.
 */
using System;
using System.Collections.Generic;

namespace BuriedTreasures.Save
{
    [Serializable]
    internal sealed class PersistenceData
    {
        /// <summary>
        /// Version is initialised from this constant, so a newly built object is stamped with
        /// format number 2.
        /// </summary>
        public const int CurrentVersion = 2;

        public int Version = CurrentVersion;
        public List<BuriedItemRecord> BuriedItems = new List<BuriedItemRecord>();
        public List<MemoRecord> Memos = new List<MemoRecord>();
        public List<CarriedItemsRecord> Carried = new List<CarriedItemsRecord>();
    }

    [Serializable]
    internal sealed class CarriedItemsRecord
    {
        public string SteamId;

        public string Fingerprint = string.Empty;
        public List<string> PocketItems = new List<string>();
    }

    [Serializable]
    internal sealed class BuriedItemRecord
    {
        public string Id;
        public float X;
        public float Y;
        public float Z;

        public int ItemId;
        public bool Dug;

        public float LocalX;
        public float LocalY;
        public float LocalZ;

        public bool HasMap;
        public bool HasState;

        public string IslandScene = string.Empty;
        public float Cookness;
        public bool IsDrip;
        public byte SkinIndex;
        public byte Sight;
        public byte BarrelAttachment;
        public byte AmmoType;
        public bool ExtendedMag;
        public bool LaserSight;
        public byte Sharpness;

        /// <summary>
        /// These parallel MemoRecord's Mode, Unearthed, DugX/Y/Z and MapId, plus a text field, so
        /// one buried item record can carry memo state alongside its item state.
        /// </summary>
        public bool IsMemo;
        public int MemoMode;
        public string MemoText = string.Empty;
        public bool TreasureMapUnearthed;
        public float TreasureMapDugX;
        public float TreasureMapDugY;
        public float TreasureMapDugZ;
        public string TreasureMapId = string.Empty;

        public float BettingMultiplier = 1f;

        public float Weight = 1f;

        public float KillScoreMultiplier = 1f;
    }

    [Serializable]
    internal sealed class MemoRecord
    {
        /// <summary>
        /// Negative values for Slot, distinct from each other and from any slot index of zero or
        /// more.
        /// </summary>
        public const int HeldSlot = -1;
        public const int WorldSlot = -2;

        /// <summary>
        /// Values for Mode; zero matches none of them, and zero is what a new record's int Mode
        /// holds until it is set.
        /// </summary>
        public const int MapMode = 1;
        public const int TextMode = 2;
        public const int CoordinatesMode = 3;

        public string SteamId;
        public int Slot;

        public float X;
        public float Y;
        public float Z;

        public int Mode;
        public bool Unearthed;
        public float DugX;
        public float DugY;
        public float DugZ;

        public int IslandNumber;
        public string MapId = string.Empty;
        public string Text = string.Empty;
        public string IslandName = string.Empty;
    }
}
