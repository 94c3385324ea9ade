/*
 * Keeps a body's default-attack chain phase cycling 0, 1, 2. Release advances the phase only when
 * the caller's expected phase matches, and the phase falls back to 0 whenever the body is gone or
 * dead or the stage changes.
 */
using RoR2;
using UnityEngine;

namespace Zenlelin.Meltatix;

public sealed class MeltatixDefaultChain : MonoBehaviour
{
    private CharacterBody body;
    private Stage stage;
    private int phase;
    internal static MeltatixDefaultChain For(CharacterBody owner)
        => owner.GetComponent<MeltatixDefaultChain>() ?? owner.gameObject.AddComponent<MeltatixDefaultChain>();
    private void Awake()
    {
        body = GetComponent<CharacterBody>();
        stage = Stage.instance;
    }
    internal int Phase { get { Refresh(); return phase; } }
    internal void Release(int expected)
    {
        Refresh();
        if (expected == phase && body && body.healthComponent && body.healthComponent.alive)
            phase = (phase + 1) % 3;
    }
    internal void ResetChain()
    {
        phase = 0;
        stage = Stage.instance;
    }
    private void Refresh()
    {
        if (!body || !body.healthComponent || !body.healthComponent.alive || stage != Stage.instance) ResetChain();
    }
    private void FixedUpdate() => Refresh();
}
