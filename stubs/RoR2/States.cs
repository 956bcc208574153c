// Stand-in for the game's entity state machines (RoR2, EntityStates) and skills (RoR2.Skills):
// states change at the machine's next fixed step, an interrupt needs a priority at least the
// current state's minimum, and a skill slot runs its variant's state when ready, then recharges.
using System;
using System.Linq;
using EntityStates;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    [Serializable]
    public struct SerializableEntityStateType
    {
        [SerializeField] private string _typeName;
        public SerializableEntityStateType(Type stateType) { _typeName = stateType?.AssemblyQualifiedName ?? ""; }
        public Type stateType => string.IsNullOrEmpty(_typeName) ? null : Type.GetType(_typeName);
    }

    public static class EntityStateCatalog
    {
        public static EntityState InstantiateState(SerializableEntityStateType type) => (EntityState)Activator.CreateInstance(type.stateType);
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        private EntityState nextState;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName) =>
            gameObject.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == customName);

        private void Awake() => state = new Idle { outer = this };
        private void Start() => SetState(nextState ?? EntityStateCatalog.InstantiateState(initialStateType));

        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state.OnExit();
            state = newState;
            state.OnEnter();
        }
        public void SetNextState(EntityState newNextState) => nextState = newNextState;
        public void SetNextStateToMain() => SetNextState(EntityStateCatalog.InstantiateState(mainStateType));
        public bool HasPendingState() => nextState != null;
        internal bool IsRunningOrNext(Type stateType) => state?.GetType() == stateType || nextState?.GetType() == stateType;
        public bool CanInterruptState(InterruptPriority interruptPriority) =>
            (nextState ?? state).GetMinimumInterruptPriority() <= interruptPriority;
        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state.FixedUpdate();
        }
        private void Update() => state.Update();
        private void OnDestroy() => state?.OnExit();
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; this.isFolder = isFolder; this.parent = parent; }
            public readonly string name;
            public readonly bool isFolder;
            public readonly Node parent;
        }
    }

    public class UnlockableDef : ScriptableObject { }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public string[] keywordTokens = new string[0];
        public Sprite icon;
        public string activationStateMachineName;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool fullRestockOnAssign = true, beginSkillCooldownOnSkillEnd, cancelSprintingOnActivation = true, canceledFromSprinting;
        public bool isCombatSkill = true, mustKeyPress, hideCooldown, hideStockCount;

        public virtual bool CanExecute(GenericSkill skillSlot) =>
            IsReady(skillSlot) && skillSlot.stateMachine && !skillSlot.stateMachine.HasPendingState() &&
            skillSlot.stateMachine.CanInterruptState(interruptPriority);
        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            EntityState state = EntityStateCatalog.InstantiateState(activationState);
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = skillSlot;
            skillSlot.stateMachine.SetInterruptState(state, interruptPriority);
            if (cancelSprintingOnActivation && skillSlot.characterBody) skillSlot.characterBody.isSprinting = false;
            skillSlot.stock -= stockToConsume;
        }
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
            public UnlockableDef unlockableDef;
        }
        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
        public SkillDef defaultSkillDef => variants.Length > defaultVariantIndex ? variants[defaultVariantIndex].skillDef : null;
    }
}

namespace RoR2
{
    public class GenericSkill : MonoBehaviour
    {
        public string skillName, loadoutTitleToken;
        public SkillFamily _skillFamily;
        public SkillFamily skillFamily => _skillFamily;
        public SkillDef skillDef { get; private set; }
        public EntityStateMachine stateMachine { get; private set; }
        public CharacterBody characterBody { get; private set; }
        public int stock;
        public float rechargeStopwatch;

        /// <summary>
        /// Max stock is only the skill's base value here; in the game, extra stock granted by the
        /// body's items is added to it.
        /// </summary>
        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;
        public float cooldownRemaining => stock >= maxStock || !skillDef ? 0f : skillDef.baseRechargeInterval - rechargeStopwatch;

        private void Awake()
        {
            characterBody = GetComponent<CharacterBody>();
            if (!skillDef && skillFamily) SetBaseSkill(skillFamily.defaultSkillDef);
        }

        /// <summary>Makes skillDef the slot's skill, as choosing a loadout variant does.</summary>
        public void SetBaseSkill(SkillDef newSkillDef)
        {
            skillDef = newSkillDef;
            stateMachine = skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;
            rechargeStopwatch = 0f;
            if (skillDef && skillDef.fullRestockOnAssign) stock = maxStock;
        }

        public bool CanExecute() => skillDef && skillDef.CanExecute(this);
        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            skillDef.OnExecute(this);
            return true;
        }

        /// <summary>Recharges one stock per interval; with beginSkillCooldownOnSkillEnd not while the skill's state is next or runs.</summary>
        private void FixedUpdate()
        {
            if (!skillDef || stock >= maxStock) return;
            if (skillDef.beginSkillCooldownOnSkillEnd && stateMachine && stateMachine.IsRunningOrNext(skillDef.activationState.stateType)) return;
            // The interval here is baseRechargeInterval as it stands, unlike the game, where the
            // body's cooldown reduction shortens it.
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch < skillDef.baseRechargeInterval) return;
            rechargeStopwatch -= skillDef.baseRechargeInterval;
            stock = Mathf.Min(maxStock, stock + skillDef.rechargeStock);
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken;
        }
        public GenericSkill primary, secondary, utility, special;
        public GenericSkill[] allSkills = new GenericSkill[0];
        public PassiveSkill passiveSkill;
    }
}

namespace EntityStates
{
    using RoR2;

    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    public class EntityState
    {
        public EntityStateMachine outer;
        protected float fixedAge { get; set; }
        protected float age { get; set; }
        public GameObject gameObject => outer.gameObject;
        public Transform transform => outer.transform;
        protected bool isAuthority => Util.HasEffectiveAuthority(gameObject);
        protected CharacterBody characterBody => GetComponent<CharacterBody>();
        protected CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        protected CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        protected SkillLocator skillLocator => GetComponent<SkillLocator>();
        protected InputBankTest inputBank => GetComponent<InputBankTest>();
        protected T GetComponent<T>() where T : Component => outer.GetComponent<T>();

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual void Update() => age += Time.deltaTime;
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        protected float GetDeltaTime() => Time.deltaTime;
    }

    public class BaseState : EntityState
    {
        protected float attackSpeedStat = 1f, damageStat, critStat, moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            if (!characterBody) return;
            attackSpeedStat = characterBody.attackSpeed;
            damageStat = characterBody.damage;
            critStat = characterBody.crit;
            moveSpeedStat = characterBody.moveSpeed;
        }
        protected Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
        protected bool RollCrit() => characterBody && characterBody.RollCrit();
        /// <summary>Faces the aim for the duration; snap turns at once.</summary>
        protected void StartAimMode(float duration = 2f, bool snap = false)
        {
            if (characterBody) characterBody.SetAimTimer(duration);
            if (snap && characterDirection && inputBank) characterDirection.forward = inputBank.aimDirection;
        }
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot;
    }

    public class Idle : EntityState { }

    /// <summary>Walks along the input's move vector and sprints while sprint is held.</summary>
    public class GenericCharacterMain : BaseState
    {
        /// <summary>
        /// Jumping is not handled here, unlike the game's main state, which also jumps on input.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority || !inputBank) return;
            if (characterMotor) characterMotor.moveDirection = inputBank.moveVector;
            if (characterDirection) characterDirection.moveVector = inputBank.moveVector;
            if (characterBody) characterBody.isSprinting = inputBank.sprint.down;
        }
    }

    /// <summary>The body's arrival: a short pause before its main state.</summary>
    public class SpawnTeleporterState : BaseState
    {
        public static float duration = 0.5f;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }
    }

    /// <summary>Held in place until the stun runs out; only a freeze or worse interrupts it.</summary>
    public class StunState : BaseState
    {
        public float stunDuration;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (fixedAge >= stunDuration) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }

    public class FrozenState : BaseState
    {
        public float freezeDuration;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (fixedAge >= freezeDuration) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }
}
