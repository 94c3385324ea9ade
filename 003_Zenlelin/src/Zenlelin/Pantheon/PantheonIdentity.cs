/*
 * Tags a game object with the HeroId it belongs to, through one public field.
 */
using R2API;
using RoR2;
using BepInEx;
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Random = UnityEngine.Random;

namespace Zenlelin.Pantheon
{
 public sealed class PantheonIdentity : MonoBehaviour { public HeroId Hero; }
}
