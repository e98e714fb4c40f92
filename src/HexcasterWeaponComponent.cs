/*
 * A MonoBehaviour whose Awake is empty, so it does no work.
 */
using RoR2;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster
{
    internal class HexcasterWeaponComponent : MonoBehaviour
    {
        void Awake()
        {
        }
    }
}
