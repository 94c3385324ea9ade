/*
 * Holds three public boolean flags, each starting true, with no logic of its own.
 */
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace Pantheon
{
    internal class PantheonSkillBehaviour : MonoBehaviour
    {
        public bool canExecute = true;

        public bool canExecutePrimary = true;

        public bool canExecuteSecondary = true;
    }
}
