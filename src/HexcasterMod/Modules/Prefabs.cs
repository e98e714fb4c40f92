/*
 * Helpers for the parts of a body prefab that are built in code: its entity state machines and
 * its melee hit box groups. A machine added here is also handed to the body's network state
 * machine, and the main one becomes the machine that death and stuns take over; the others are
 * the ones those states idle.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;

namespace HexcasterMod.Modules
{
    public static class Prefabs
    {
        // removes every machine, along with the references other components keep to them
        public static void ClearEntityStateMachines(GameObject bodyPrefab)
        {
            foreach (EntityStateMachine machine in bodyPrefab.GetComponents<EntityStateMachine>())
            {
                Object.DestroyImmediate(machine);
            }

            NetworkStateMachine networkMachine = bodyPrefab.GetComponent<NetworkStateMachine>();
            if (networkMachine)
            {
                networkMachine.stateMachines = new EntityStateMachine[0];
            }

            CharacterDeathBehavior deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (deathBehavior)
            {
                deathBehavior.deathStateMachine = null;
                deathBehavior.idleStateMachine = new EntityStateMachine[0];
            }

            SetStateOnHurt setStateOnHurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (setStateOnHurt)
            {
                setStateOnHurt.targetStateMachine = null;
                setStateOnHurt.idleStateMachine = new EntityStateMachine[0];
            }
        }

        // the body's own machine: it starts in initialState and returns to mainState
        public static EntityStateMachine AddMainEntityStateMachine(GameObject bodyPrefab, string machineName, System.Type mainStateType, System.Type initialStateType)
        {
            EntityStateMachine machine = AddMachine(bodyPrefab, machineName, mainStateType, initialStateType);

            CharacterDeathBehavior deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (deathBehavior)
            {
                deathBehavior.deathStateMachine = machine;
            }

            SetStateOnHurt setStateOnHurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (setStateOnHurt)
            {
                setStateOnHurt.targetStateMachine = machine;
            }

            return machine;
        }

        // a machine that idles until a skill puts a state on it
        public static EntityStateMachine AddEntityStateMachine(GameObject bodyPrefab, string machineName)
        {
            EntityStateMachine machine = AddMachine(bodyPrefab, machineName, typeof(Idle), typeof(Idle));

            CharacterDeathBehavior deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (deathBehavior)
            {
                deathBehavior.idleStateMachine = Append(deathBehavior.idleStateMachine, machine);
            }

            SetStateOnHurt setStateOnHurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (setStateOnHurt)
            {
                setStateOnHurt.idleStateMachine = Append(setStateOnHurt.idleStateMachine, machine);
            }

            return machine;
        }

        private static EntityStateMachine AddMachine(GameObject bodyPrefab, string machineName, System.Type mainStateType, System.Type initialStateType)
        {
            EntityStateMachine machine = bodyPrefab.AddComponent<EntityStateMachine>();
            machine.customName = machineName;
            machine.mainStateType = new SerializableEntityStateType(mainStateType);
            machine.initialStateType = new SerializableEntityStateType(initialStateType);

            NetworkStateMachine networkMachine = bodyPrefab.GetComponent<NetworkStateMachine>();
            if (networkMachine)
            {
                networkMachine.stateMachines = Append(networkMachine.stateMachines, machine);
            }

            return machine;
        }

        private static EntityStateMachine[] Append(EntityStateMachine[] machines, EntityStateMachine machine)
        {
            List<EntityStateMachine> list = machines != null ? new List<EntityStateMachine>(machines) : new List<EntityStateMachine>();
            list.Add(machine);
            return list.ToArray();
        }

        // one hit box, found by its name in the model's ChildLocator
        public static HitBoxGroup SetupHitBoxGroup(GameObject modelPrefab, string hitBoxGroupName, string hitboxChildName)
        {
            ChildLocator childLocator = modelPrefab.GetComponent<ChildLocator>();
            Transform hitboxTransform = childLocator ? childLocator.FindChild(hitboxChildName) : null;
            if (!hitboxTransform)
            {
                Log.Error($"Couldn't find hitbox {hitboxChildName} for {hitBoxGroupName} on {modelPrefab.name}");
                return null;
            }

            return SetupHitBoxGroup(modelPrefab, hitBoxGroupName, hitboxTransform);
        }

        // the group goes on the model; an OverlapAttack finds it there by its name
        public static HitBoxGroup SetupHitBoxGroup(GameObject modelPrefab, string hitBoxGroupName, params Transform[] hitboxTransforms)
        {
            List<HitBox> hitBoxes = new List<HitBox>();
            foreach (Transform hitboxTransform in hitboxTransforms)
            {
                HitBox hitBox = hitboxTransform.GetComponent<HitBox>();
                if (!hitBox)
                {
                    hitBox = hitboxTransform.gameObject.AddComponent<HitBox>();
                }
                hitBoxes.Add(hitBox);
            }

            HitBoxGroup hitBoxGroup = modelPrefab.AddComponent<HitBoxGroup>();
            hitBoxGroup.groupName = hitBoxGroupName;
            hitBoxGroup.hitBoxes = hitBoxes.ToArray();

            return hitBoxGroup;
        }
    }
}
