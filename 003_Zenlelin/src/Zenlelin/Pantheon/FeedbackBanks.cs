/*
 * Loads a fixed set of Wwise soundbanks once the game has finished loading, and records which
 * loads succeeded so Dispose unloads only those. A bank that fails is logged and left out of the
 * owned set, so a later Acquire tries it again. Acquire does nothing in batch mode or before Wwise
 * is initialized.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace Zenlelin.Pantheon;

internal static class FeedbackBanks
{
    internal static readonly string[] Required = { "Global", "char_Merc", "char_Mage", "char_loader", "char_Huntress", "char_Croco", "char_VoidSurvivor", "char_heretic" };
    private static readonly HashSet<string> owned = new(StringComparer.Ordinal);
    private static bool installed;
    internal static int OwnedCount => owned.Count;

    internal static void Install()
    {
        if (installed) return;
        installed = true;
        // The handler covers a load that has not finished yet, and the direct call covers one that
        // already has.
        RoR2Application.onLoad += Acquire;
        if (RoR2Application.loadFinished) Acquire();
    }
    private static void Acquire()
    {
        if (Application.isBatchMode) return;
        if (!AkSoundEngine.IsInitialized()) { Plugin.Log?.LogWarning("Pantheon native soundbanks skipped: Wwise is not initialized."); return; }
        foreach (string bank in Required)
            if (!owned.Contains(bank))
                try { AkBankManager.LoadBank(bank, false, false); owned.Add(bank); }
                catch (Exception error) { Plugin.Log?.LogWarning("Pantheon native soundbank " + bank + ": " + error.Message); }
    }
    internal static void Dispose()
    {
        RoR2Application.onLoad -= Acquire;
        installed = false;
        // The set is copied before it is cleared so the unload loop can run over the copy. One
        // failed unload does not stop the rest.
        List<string> banks = new(owned);
        owned.Clear();
        foreach (string bank in banks)
            try { AkBankManager.UnloadBank(bank); }
            catch (Exception error) { Plugin.Log?.LogWarning("Pantheon native soundbank release " + bank + ": " + error.Message); }
    }
}
