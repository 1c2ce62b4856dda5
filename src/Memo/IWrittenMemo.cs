/*
 * Marks memo content that carries readable text.
 */
using BuriedTreasures.Islands;
using BuriedTreasures.Memo.Messages;
using BuriedTreasures.Memo.TreasureMap;
using HarmonyLib;
using UnityEngine.SceneManagement;

namespace BuriedTreasures.Memo;

internal interface IWrittenMemo
{
    string Text { get; }
}
