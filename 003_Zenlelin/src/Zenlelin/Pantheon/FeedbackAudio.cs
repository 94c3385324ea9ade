/*
 * Loads a list of Wwise "Play_" events from the game's generated soundbank text files and
 * SoundbanksInfo.xml, then uses it to decide which requested events may be posted. An event plays
 * only if it is in that list and marked OneShot. Each source GameObject gets a FeedbackAudioState
 * that limits how often each named lane can fire and keeps the counters and last-request details.
 * A spatial request posts on a short-lived GameObject placed at the given position. CastEvent and
 * ImpactEvent turn a hero, element and slot or weight into one of these event names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AK.Wwise;
using RoR2;
using UnityEngine;

namespace Zenlelin.Pantheon;

internal static class FeedbackAudio
{
    internal sealed class NativeEvent
    {
        internal uint Id;
        internal string Bank;
        internal bool OneShot;
        internal float DurationMax;
    }
    internal static readonly Dictionary<string, NativeEvent> NativeEvents = new(StringComparer.Ordinal);
    internal static int InvalidRequests;
    private static bool loaded;

    internal static void EnsureManifest()
    {
        // The flag is set before anything is read, so the manifest is built at most once. A
        // missing directory or a failed load is never retried.
        if (loaded) return;
        loaded = true;
        string dir = Path.Combine(Application.streamingAssetsPath, "Audio", "GeneratedSoundBanks", "Windows");
        if (!Directory.Exists(dir)) return;
        foreach (string file in Directory.GetFiles(dir, "*.txt"))
            foreach (string line in File.ReadLines(file))
            {
                // Each line is split on tabs: field 1 must parse as the numeric id and field 2 is
                // the event name. The bank is the text file's name without its extension, and a
                // later file overwrites an earlier one for the same name.
                string[] p = line.Split('\t');
                if (p.Length >= 3 && uint.TryParse(p[1], out uint id) && p[2].StartsWith("Play_", StringComparison.Ordinal))
                    NativeEvents[p[2]] = new() { Id = id, Bank = Path.GetFileNameWithoutExtension(file) };
            }
        string info = Path.Combine(dir, "SoundbanksInfo.xml");
        if (File.Exists(info))
        {
            // With no resolver set, external entities or DTDs named in the XML are not fetched.
            var doc = new System.Xml.XmlDocument { XmlResolver = null }; doc.Load(info);
            foreach (System.Xml.XmlElement node in doc.SelectNodes("//Event")!)
                if (NativeEvents.TryGetValue(node.GetAttribute("Name"), out NativeEvent ev))
                {
                    // Only events already found in the text files are updated. OneShot stays false
                    // for events with no XML entry, so Request rejects them.
                    ev.OneShot = node.GetAttribute("DurationType") == "OneShot";
                    // Parsing uses the invariant culture, so "1.5" reads the same in every locale.
                    // An unparsable value leaves DurationMax at 0.
                    if (float.TryParse(node.GetAttribute("DurationMax"), NumberStyles.Float, CultureInfo.InvariantCulture, out float max)) ev.DurationMax = max;
                }
        }
    }
    internal static uint Play(GameObject source, string eventName, float minInterval = .12f, string lane = "impact") => Request(source, eventName, minInterval, lane, false, source ? source.transform.position : Vector3.zero);
    internal static uint PlayAt(GameObject source, Vector3 position, string eventName, float minInterval = .12f, string lane = "impact") => Request(source, eventName, minInterval, lane, true, position);
    /// <summary>
    /// Returns the Wwise playing id, or 0 whenever the request is skipped, suppressed or made in
    /// batch mode.
    /// </summary>
    private static uint Request(GameObject source, string eventName, float minInterval, string lane, bool spatial, Vector3 position)
    {
        if (!source || string.IsNullOrEmpty(eventName)) return 0;
        EnsureManifest(); if (!NativeEvents.TryGetValue(eventName, out NativeEvent info) || !info.OneShot) { InvalidRequests++; Plugin.Log?.LogWarning("Skipped unverified native audio event: " + eventName); return 0; }
        FeedbackAudioState state = source.GetComponent<FeedbackAudioState>() ?? source.AddComponent<FeedbackAudioState>();
        // Example with minInterval .12: a request at t=5.00 sets next to 5.12, a request at 5.05
        // is counted as suppressed, and one at 5.12 passes. Suppressed requests do not push the
        // window forward.
        if (state.Next.TryGetValue(lane, out float next) && Time.time < next) { state.Suppressed++; return 0; }
        // The .01 floor means a zero or negative interval still blocks a second request in the
        // same frame.
        state.Next[lane] = Time.time + Mathf.Max(.01f, minInterval);
        // Accepted requests are counted before the batch-mode check, so Count can be above Posted.
        state.Requests[lane] = state.Requests.TryGetValue(lane, out int requested) ? requested + 1 : 1;
        state.LastEvent = eventName; state.LastPosition = position; state.LastWasSpatial = spatial; state.LastPlayingId = 0;
        // In batch mode the request is still recorded, but nothing is posted and LastPlayingId
        // stays 0.
        if (Application.isBatchMode) return 0;
        GameObject target = source;
        if (spatial)
        {
            target = new GameObject("PantheonImpactAudio"); target.transform.position = position;
            // The lifetime is at least 3 seconds: a DurationMax of 4 gives 4.5, and a DurationMax
            // of 1 gives 3.
            target.AddComponent<DestroyOnTimer>().duration = Mathf.Max(3f, info.DurationMax + .5f);
        }
        state.Posted++; return state.LastPlayingId = Util.PlaySound(eventName, target);
    }
    /// <summary>
    /// With a null lane, the counts of all lanes are added together. A source with no state returns
    /// 0.
    /// </summary>
    internal static int Count(GameObject source, string lane = null) => source && source.GetComponent<FeedbackAudioState>() is FeedbackAudioState state ? (lane == null ? state.Requests.Values.Sum() : state.Requests.TryGetValue(lane, out int count) ? count : 0) : 0;
    internal static int Posted(GameObject source) => source && source.GetComponent<FeedbackAudioState>() is FeedbackAudioState state ? state.Posted : 0;
    internal static int Suppressed(GameObject source) => source && source.GetComponent<FeedbackAudioState>() is FeedbackAudioState state ? state.Suppressed : 0;
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, Asteria always swings and Invoker swings only in
    /// slot 0. Hero checks come before element checks, so Invoker in slot 1 with Cold gets the ice
    /// spear shot.
    /// </summary>
    internal static string CastEvent(HeroId hero, Element element, int slot) => hero == HeroId.Asteria || hero == HeroId.Invoker && slot == 0 ? "Play_merc_sword_swing" : hero == HeroId.RavenQueen ? (slot == 3 ? "Play_heretic_squawk" : "Play_huntress_m2_throw") : hero == HeroId.Void ? "Play_voidman_m1_shoot" : hero == HeroId.Zues || element == Element.Lightning ? "Play_mage_m1_cast_lightning" : element == Element.Cold ? "Play_mage_m2_iceSpear_shoot" : element == Element.Poison || element == Element.Acid ? "Play_acrid_m2_shoot" : "Play_mage_m1_shoot";
    /// <summary>
    /// Invoker reaches the last branches only when no element rule matched: a non-heavy hit gives
    /// the sword impact and a heavy one gives the plain mage impact.
    /// </summary>
    internal static string ImpactEvent(HeroId hero, Element element, bool heavy) => hero == HeroId.Asteria ? heavy ? "Play_loader_R_variant_slam" : "Play_merc_sword_impact" : hero == HeroId.RavenQueen ? "Play_voidman_m2_small_impact" : hero == HeroId.Void ? heavy ? "Play_voidman_m2_explode" : "Play_voidman_m2_small_impact" : hero == HeroId.Zues || element == Element.Lightning ? "Play_mage_m1_impact_lightning" : element == Element.Cold ? "Play_mage_m2_iceSpear_impact" : element == Element.Poison || element == Element.Acid ? "Play_acrid_m2_explode" : hero == HeroId.Invoker && !heavy ? "Play_merc_sword_impact" : "Play_mage_m1_impact";
}

/// <summary>
/// Added to a source on its first valid request and kept for the life of that GameObject.
/// </summary>
internal sealed class FeedbackAudioState : MonoBehaviour
{
    internal int Posted, Suppressed;
    internal string LastEvent;
    internal uint LastPlayingId;
    internal Vector3 LastPosition;
    internal bool LastWasSpatial;
    /// <summary>
    /// Maps each lane to the earliest Time.time at which it accepts another request.
    /// </summary>
    internal readonly Dictionary<string, float> Next = new();
    internal readonly Dictionary<string, int> Requests = new();
}
