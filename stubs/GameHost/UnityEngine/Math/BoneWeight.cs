// Stand-in for UnityEngine's BoneWeight: up to four bone indices and weights of one skinned vertex.
using System;

namespace UnityEngine
{
    [Serializable]
    public partial struct BoneWeight
    {
        public int boneIndex0;
        public int boneIndex1;
        public int boneIndex2;
        public int boneIndex3;
        public float weight0;
        public float weight1;
        public float weight2;
        public float weight3;
    }
}
