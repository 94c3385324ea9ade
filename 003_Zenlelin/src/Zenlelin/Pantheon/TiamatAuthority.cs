/*
 * Carries the host's Armageddon flag and armor-per-level value to clients on a character body. The
 * server reads TiamatHostSettings directly. Clients read the two values from the spawn payload,
 * keep them only if the armor lies between zero and the maximum, and then mark the body's stats
 * dirty so armor is recalculated. Until that payload arrives, a client reports Armageddon as off
 * and armor as zero.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Pantheon
{
    // Applies the host-authored Tiamat settings without requiring each
    // client to have an identical config file.
    public sealed class TiamatAuthority : NetworkBehaviour
    {
        CharacterBody body;
        bool receivedSettings;
        bool armageddonEnabled;
        float armorPerLevel;

        internal float EffectiveArmorPerLevel
        {
            get => NetworkServer.active
                ? TiamatHostSettings.ArmorPerLevel : armorPerLevel;
        }

        internal bool CanCastArmageddon
        {
            get => NetworkServer.active
                ? TiamatHostSettings.ArmageddonEnabled
                : receivedSettings && armageddonEnabled;
        }

        internal static bool AllowsArmageddon(CharacterBody caster)
        {
            var authority = caster
                ? caster.GetComponent<TiamatAuthority>() : null;
            // A null caster, or one without this component, is refused.
            return authority && authority.CanCastArmageddon;
        }

        void Awake() => body = GetComponent<CharacterBody>();

        public override void OnStartServer()
        {
            base.OnStartServer();
            if (body)
                body.MarkAllStatsDirty();
        }

        public override bool OnSerialize(NetworkWriter writer,
            bool initialState)
        {
            // Only the spawn state carries data. Later sync rounds write nothing and return false,
            // so no update goes out.
            if (!initialState || !NetworkServer.active)
                return false;
            writer.Write(TiamatHostSettings.ArmageddonEnabled);
            writer.Write(TiamatHostSettings.ArmorPerLevel);
            return true;
        }

        public override void OnDeserialize(NetworkReader reader,
            bool initialState)
        {
            if (!initialState)
                return;
            bool enabled = reader.ReadBoolean();
            float armor = reader.ReadSingle();
            // A host ignores this because it reads the settings directly. An out-of-range armor
            // value such as 150 discards the whole payload, so the client keeps its defaults.
            if (NetworkServer.active || float.IsNaN(armor)
                    || armor < 0f
                    || armor
                    > TiamatHostSettings.MaximumArmorPerLevel)
                return;
            receivedSettings = true;
            armageddonEnabled = enabled;
            armorPerLevel = armor;
            if (body)
                body.MarkAllStatsDirty();
        }
    }
}
