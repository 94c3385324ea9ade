/*
 * Fixed scene name, revision and world positions for Oathfall: the entry, the teleporter centre
 * and the fall probe.
 */
using System;
using UnityEngine;
namespace Zenlelin.Pantheon.Oathfall {
 public static class OathfallLayout {
  public const string SceneName="pantheon_oathfall";public const int Revision=3;
  public static readonly Vector3 Entry=new Vector3(0f,10f,-215f);
  /// <summary>
  /// Four feet at X offsets of −12, −4, 4 and 12 from Entry, each 8 units apart.
  /// </summary>
  public static readonly Vector3[] EntryFeet={Entry+Vector3.left*12,Entry+Vector3.left*4,Entry+Vector3.right*4,Entry+Vector3.right*12};
  public static readonly Vector3[] EntryPoints=Array.ConvertAll(EntryFeet,p=>p+Vector3.up);
  public static readonly Vector3 TeleporterCenter=new Vector3(20f,92f,215f);
  public static readonly Vector3 FallProbe=new Vector3(0f,12f,-295f);
 }
}
