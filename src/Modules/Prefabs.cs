/*
 * Rebuilds a body prefab's entity state machines and keeps its SetStateOnHurt in step with them.
 * Callers clear first, then add the main machine, which becomes the target of stuns and freezes,
 * and then any others, which are appended to the list set idle on hurt. Clearing after adding
 * would destroy the new machines too.
 */
using System;
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;

namespace SvenMod.Modules
{
    /// <summary>
    /// Replaces a cloned body's state machines. The main machine becomes the target of stuns and
    /// freezes; the others are set idle while the body is stunned.
    /// </summary>
    internal static class Prefabs
    {
        internal static void ClearEntityStateMachines(GameObject prefab)
        {
            // DestroyImmediate removes the components at once, so the machines added next are the
            // only ones GetComponents finds.
            foreach (EntityStateMachine machine in prefab.GetComponents<EntityStateMachine>())
                UnityEngine.Object.DestroyImmediate(machine);
            SetStateOnHurt hurt = prefab.GetComponent<SetStateOnHurt>();
            if (hurt)
            {
                // Cleared because these references would otherwise point at the destroyed
                // machines.
                hurt.targetStateMachine = null;
                hurt.idleStateMachine = Array.Empty<EntityStateMachine>();
            }
        }

        internal static EntityStateMachine AddMainEntityStateMachine(GameObject prefab, string name, Type mainState, Type initialState)
        {
            EntityStateMachine machine = AddEntityStateMachine(prefab, name, mainState, initialState);
            SetStateOnHurt hurt = prefab.GetComponent<SetStateOnHurt>();
            if (hurt) hurt.targetStateMachine = machine;
            return machine;
        }

        internal static EntityStateMachine AddEntityStateMachine(GameObject prefab, string name)
        {
            // Such a machine starts in Idle and stays there until something sets another state.
            EntityStateMachine machine = AddEntityStateMachine(prefab, name, typeof(Idle), typeof(Idle));
            SetStateOnHurt hurt = prefab.GetComponent<SetStateOnHurt>();
            // Appends to the existing array, so each call adds one more machine to the list.
            if (hurt) hurt.idleStateMachine = hurt.idleStateMachine.Append(machine).ToArray();
            return machine;
        }

        private static EntityStateMachine AddEntityStateMachine(GameObject prefab, string name, Type mainState, Type initialState)
        {
            EntityStateMachine machine = prefab.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.mainStateType = new SerializableEntityStateType(mainState);
            machine.initialStateType = new SerializableEntityStateType(initialState);
            return machine;
        }
    }
}
