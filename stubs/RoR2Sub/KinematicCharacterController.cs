// Stand-in for the KinematicCharacterController library (not available here): the motor under CharacterMotor.
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public void ForceUnground(float time = 0.1f) { }
    }
}
