// Stand-in for R2API's Skins: builds a SkinDef and its parameters from the fields a plug-in fills in.
using RoR2;
using UnityEngine;

namespace R2API
{
    public static partial class Skins
    {
        public static SkinDef CreateNewSkinDef(SkinDefParamsInfo skin)
        {
            var parameters = ScriptableObject.CreateInstance<SkinDefParams>();
            parameters.name = skin.Name + "Params";
            parameters.rendererInfos = skin.RendererInfos;
            parameters.meshReplacements = skin.MeshReplacements;
            parameters.gameObjectActivations = skin.GameObjectActivations;
            parameters.projectileGhostReplacements = skin.ProjectileGhostReplacements;
            parameters.minionSkinReplacements = skin.MinionSkinReplacements;
            var skinDef = ScriptableObject.CreateInstance<SkinDef>();
            skinDef.name = skin.Name;
            skinDef.nameToken = skin.NameToken;
            skinDef.icon = skin.Icon;
            skinDef.rootObject = skin.RootObject;
            skinDef.baseSkins = skin.BaseSkins;
            skinDef.skinDefParams = parameters;
            return skinDef;
        }
    }

    public partial struct SkinDefParamsInfo
    {
        public string Name;
        public string NameToken;
        public GameObject RootObject;
        public Sprite Icon;
        public SkinDef[] BaseSkins;
        public CharacterModel.RendererInfo[] RendererInfos;
        public SkinDefParams.MeshReplacement[] MeshReplacements;
        public SkinDefParams.GameObjectActivation[] GameObjectActivations;
        public SkinDefParams.ProjectileGhostReplacement[] ProjectileGhostReplacements;
        public SkinDefParams.MinionSkinReplacement[] MinionSkinReplacements;
    }
}
