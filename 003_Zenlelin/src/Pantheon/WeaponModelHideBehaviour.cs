/*
 * Gives other code simple calls on the character model. These show or hide the skin's weapon and
 * hair, post sounds, scale the "Special" animator float, and set the leap, aim and throw flags.
 * SetChild chooses the weapon child and records the skin index that HideHair later uses.
 * FixedUpdate keeps throwPosition on the area indicator while one exists.
 */
using AK;
using EntityStates.BrotherMonster;
using RoR2;
using UnityEngine;

namespace Pantheon
{
    internal class WeaponModelHideBehaviour : MonoBehaviour
    {
        public GameObject child;

        Animator animator;

        public bool doThrow;

        public bool leap;

        public bool aim;

        public bool dash;

        public GameObject areaIndicatorInstance;

        public Vector3 throwPosition;

        public Vector3 dropPosition;

        public CameraTargetParams.AimRequest aimRequest = null;

        public GameObject ultprojectile;

        private int skinIndex = 0;

        ChildLocator childLocator;

        void Start()
        {
            animator = GetComponent<Animator>();
            childLocator = GetComponent<ChildLocator>();
        }

        void PlayIntro()
        {
            AkSoundEngine.PostEvent(Sounds.Play_Pantheon_Intro, gameObject);
        }

        void FixedUpdate()
        {
            if (areaIndicatorInstance)
            {
                throwPosition = areaIndicatorInstance.transform.position;
            }
        }


        public void Drop()
        {
            if (!animator)
            {
                return;
            }

            AkSoundEngine.PostEvent(EntityStates.BrotherMonster.ExitSkyLeap.soundString, gameObject);
        }
        
        public void HideHair()
        {
            if (!childLocator)
            {
                return;
            }
            // Uses the index last stored by SetChild, which is 0 until then. Skin 0 maps to
            // "baseHair" and skin 3 maps to "skin03Hair".
            string name = "";

            if (skinIndex == 0)
            {
                name = "baseHair";
            }
            else
            {
                name = "skin0" + skinIndex.ToString() + "Hair";
            }

            Transform hair = childLocator.FindChild(name);

            if (hair)
            {
                hair.gameObject.SetActive(false);
            }
        }

        public void Pause()
        {
            if (!animator)
            {
                return;
            }

            // Set to zero here. Normalize resets it to 1, and Anim sets it to the ratio of clip
            // length to requested duration.
            animator.SetFloat("Special", 0f);
        }

        public void Aim()
        {
            aim = true;
        }

        public void LeapOver()
        {
            leap = false;
        }

        public void Leap()
        {
            leap = true;
        }

        public void Throw()
        {
            doThrow = true;
            // Besides setting the flag, this hides the weapon chosen by SetChild.
            Hide();
        }

        public void Anim(float duration)
        {
            if (!animator)
            {
                return;
            }

            // Length of the current state on animator layer 2. For example, a 2-second clip with a
            // duration of 1 gives 2, and with a duration of 0.5 gives 4.
            float baseDuration = animator.GetCurrentAnimatorStateInfo(2).length;
            animator.SetFloat("Special", baseDuration / duration);
        }

        public void Normalize()
        {
            if (!animator)
            {
                return;
            }

            animator.SetFloat("Special", 1f);
        }

        public void SetChild(int skinIndex)
        {
            if (!childLocator)
            {
                return;
            }

            string name = "";

            if (skinIndex == 0)
            {
                name = "baseWeapon";
            }
            else
            {
                // The prefix stays "skin0" for any index, so 2 yields "skin02Weapon" and 12 yields
                // "skin012Weapon".
                name = "skin0" + skinIndex.ToString() + "Weapon";
            }

            child = childLocator.FindChild(name).gameObject;
            // Stored so that HideHair builds its hair name from the same skin.
            this.skinIndex = skinIndex;
        }

        public void Show()
        {
            if (child)
            {
                child.SetActive(true);
            }
        }

        public void Hide()
        {
            if (child)
            {
                child.SetActive(false);
            }
        }
    }
}
