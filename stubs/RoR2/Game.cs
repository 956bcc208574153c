// Stand-in for the game's language tables, console variables, camera rig, buffs, survivors and the
// catalogs that give content its indices (RoR2).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class Language
    {
        private static readonly Dictionary<string, Language> languages = new Dictionary<string, Language>();
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public readonly string name;
        private Language(string name) { this.name = name; }

        public static Language english => Get("en");
        public static Language currentLanguage { get; private set; } = english;
        public static string currentLanguageName => currentLanguage.name;
        public static event Action onCurrentLanguageChanged;

        private static Language Get(string name) => languages.TryGetValue(name, out Language language) ? language : languages[name] = new Language(name);

        public static void SetCurrentLanguage(string languageName)
        {
            currentLanguage = Get(languageName);
            onCurrentLanguageChanged?.Invoke();
        }

        internal static void Set(string language, string token, string value) => Get(language).strings[token] = value;

        /// <summary>The token's text in this language, else in English, else the token itself.</summary>
        public string GetLocalizedStringByToken(string token) =>
            strings.TryGetValue(token, out string value) ? value : this != english ? english.GetLocalizedStringByToken(token) : token;
        public static string GetString(string token) => currentLanguage.GetLocalizedStringByToken(token);
    }

    public class Console : MonoBehaviour
    {
        public static Console instance { get; private set; }
        private readonly Dictionary<string, ConVar.BaseConVar> convars = new Dictionary<string, ConVar.BaseConVar>();

        private void Awake()
        {
            instance = this;
            // Only these three convars exist in this stub, so FindConVar gives null for any other
            // name, unlike the game, which registers many more.
            foreach (var (name, value) in new[] { ("volume_master", "100"), ("volume_sfx", "100"), ("audio_focused_only", "1") })
                convars[name] = new ConVar.StringConVar(name, value);
        }
        public ConVar.BaseConVar FindConVar(string name) => convars.TryGetValue(name, out var convar) ? convar : null;
    }

    /// <summary>The game's camera: its scene camera, which follows the target from behind and above.</summary>
    public class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instances.AsReadOnly();
        public Camera sceneCam;
        public GameObject target;

        private void OnEnable() => instances.Add(this);
        private void OnDisable() => instances.Remove(this);
        /// <summary>
        /// The offset is fixed at 3 up and 8 back along the world axes, so look input never turns
        /// this camera, unlike the game's rig.
        /// </summary>
        private void LateUpdate()
        {
            if (!target || !sceneCam) return;
            sceneCam.transform.position = target.transform.position + new Vector3(0f, 3f, -8f);
            sceneCam.transform.rotation = Quaternion.LookRotation(target.transform.position + Vector3.up - sceneCam.transform.position);
        }
    }

    public enum BuffIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public Color buffColor = Color.white;
        public Sprite iconSprite;
        public bool canStack = true, isDebuff, isCooldown, isHidden, ignoreGrowthNectar;
    }

    public static class BuffCatalog
    {
        public static BuffDef[] buffDefs { get; private set; } = new BuffDef[0];
        internal static void SetBuffDefs(IEnumerable<BuffDef> defs)
        {
            buffDefs = defs.ToArray();
            for (int i = 0; i < buffDefs.Length; i++) buffDefs[i].buffIndex = (BuffIndex)i;
        }
        public static BuffDef GetBuffDef(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < buffDefs.Length ? buffDefs[(int)buffIndex] : null;
        public static BuffIndex FindBuffIndex(string buffName) => Array.Find(buffDefs, b => b.name == buffName)?.buffIndex ?? BuffIndex.None;
    }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = new GameObject[0];
        internal static void SetBodyPrefabs(IEnumerable<GameObject> prefabs) => bodyPrefabs = prefabs.ToArray();
        public static GameObject FindBodyPrefab(string bodyName) => Array.Find(bodyPrefabs, b => b.name == bodyName);
    }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab, displayPrefab;
        public UnlockableDef unlockableDef;
        public Color primaryColor;
        public string cachedName, displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public float desiredSortPosition;
    }

    public static class SurvivorCatalog
    {
        public static IEnumerable<SurvivorDef> allSurvivorDefs { get; internal set; } = new SurvivorDef[0];
        public static SurvivorDef FindSurvivorDefFromBody(GameObject body) => allSurvivorDefs.FirstOrDefault(s => s.bodyPrefab == body);
    }
}

namespace RoR2.ConVar
{
    public abstract class BaseConVar
    {
        protected BaseConVar(string name) { this.name = name; }
        public readonly string name;
        public abstract void SetString(string newValue);
        public abstract string GetString();
    }

    public class StringConVar : BaseConVar
    {
        private string value;
        public StringConVar(string name, string defaultValue) : base(name) { value = defaultValue; }
        public override void SetString(string newValue) => value = newValue;
        public override string GetString() => value;
    }
}
