/*
 * Holds per-hero progress counters for six hero slots, indexed 0–5, plus per-target recent hit
 * times, boss credit entries and pending boss data. Evaluate turns thresholds into bits in
 * Completed. Because it only ORs bits in, an achieved challenge stays recorded even if counters
 * later change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace Zenlelin.Pantheon
{
 internal sealed class ProgressRecord
 {
  internal readonly uint[] PrimaryHits = new uint[6], PrimaryKills = new uint[6], SecondaryHits = new uint[6],
   UtilityCasts = new uint[6], AirKills = new uint[6], SpecialKills = new uint[6], Completed = new uint[6];
  internal readonly Dictionary<HealthComponent, float>[] Recent = Enumerable.Range(0, 6).Select(_ => new Dictionary<HealthComponent, float>()).ToArray();
  internal readonly Dictionary<HealthComponent, BossCredit> Bosses = new Dictionary<HealthComponent, BossCredit>();
  internal sealed class BossCredit { internal CharacterBody Body; internal HeroId Hero; internal TeleporterInteraction Teleporter; }
  internal CharacterBody PendingBody; internal TeleporterInteraction PendingTeleporter; internal HeroId PendingHero;
  internal void Evaluate(int hero)
  {
   // For example, 100 primary hits and 20 special kills give Completed = 1 | 64 = 65.
   if (PrimaryHits[hero] >= 100) Completed[hero] |= 1;
   if (PrimaryKills[hero] >= 20) Completed[hero] |= 2;
   if (SecondaryHits[hero] >= 30) Completed[hero] |= 4;
   if (UtilityCasts[hero] >= 20) Completed[hero] |= 16;
   if (AirKills[hero] >= 10) Completed[hero] |= 32;
   if (SpecialKills[hero] >= 20) Completed[hero] |= 64;
  }
 }
}
