// Stand-in for the game's world classes: the world loader, levels, the game manager and the level's parts.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;

public class WorldLoader : MonoBehaviour
{
    public static WorldLoader instance;
    public static bool isLoaded;

    public class GenerationParameters
    {
        public enum GenerationType { Level }
        public enum ReachEndType { ExitToNextLevel }

        public GenerationType generationType;
        public ReachEndType endType;
        public List<M_Level.LevelAssetHolder> preloadLevels = new List<M_Level.LevelAssetHolder>();
        public bool setPlayerPositionToStartLevel;
    }

    public class LevelInfo
    {
        public M_Level level;
        public M_Level GetLevel() => level;
    }

    public class BranchInfo
    {
        public List<LevelInfo> levelTracker = new List<LevelInfo>();
    }

    private readonly BranchInfo branch = new BranchInfo();
    private LevelInfo current;

    private void Awake() => instance = this;

    public LevelInfo GetCurrentLevel() => current;
    public BranchInfo GetCurrentBranch() => branch;
    public HandholdManager GetHandholdManager() => HandholdManager.instance != null ? HandholdManager.instance : GetComponent<HandholdManager>();

    // The old levels go, then the list's levels are copied in, each entrance on the last exit.
    public void RestartGenerationFromLevelList(GenerationParameters parameters)
    {
        isLoaded = false;
        StopAllCoroutines();
        StartCoroutine(Generate(parameters));
    }

    private IEnumerator Generate(GenerationParameters parameters)
    {
        foreach (LevelInfo old in branch.levelTracker)
            if (old.level != null) Destroy(old.level.gameObject);
        branch.levelTracker.Clear();
        current = null;
        yield return null;

        M_Level previous = null;
        foreach (M_Level.LevelAssetHolder holder in parameters.preloadLevels)
        {
            M_Level template = holder?.level;
            if (template == null && holder != null) template = CL_AssetManager.GetLevelAsset(holder.id)?.level;
            if (template == null) continue;
            GameObject copy = Instantiate(template.gameObject, template.transform.position, template.transform.rotation);
            M_Level level = copy.GetComponent<M_Level>();
            if (previous != null && previous.levelExit != null && level.levelEntrance != null)
                copy.transform.position += previous.levelExit.position - level.levelEntrance.position;
            copy.SetActive(true);
            branch.levelTracker.Add(new LevelInfo { level = level });
            previous = level;
        }
        current = branch.levelTracker.Count > 0 ? branch.levelTracker[0] : null;

        ENT_Player player = ENT_Player.playerObject;
        Transform spawn = current?.level.spawnPosition;
        if (parameters.setPlayerPositionToStartLevel && player != null && spawn != null)
            player.Teleport(spawn.position, spawn.rotation);
        yield return null;
        isLoaded = true;
    }
}

public class M_Level : MonoBehaviour
{
    public class LevelAssetHolder
    {
        public string id;
        public M_Level level;
        public AssetReferenceGameObject levelAssetReference;
        public M_Region region;
        public M_Region subregion;

        public static LevelAssetHolder GetNewHolderFromLevel(M_Level level) =>
            new LevelAssetHolder { id = level.levelName, level = level, region = level.region, subregion = level.subRegion };
    }

    public string levelName;
    public Transform spawnPosition;
    public Transform levelEntrance;
    public Transform levelExit;
    public bool lastLevel;
    public M_Region region;
    public M_Region subRegion;
}

public class M_Region : ScriptableObject
{
}

public class CL_GameManager : MonoBehaviour
{
    public static CL_GameManager gMan;
    public static M_Gamemode gamemode;
    public CL_UIManager uiMan = new CL_UIManager();
    public List<GameEntity> gameEntityPrefabs = new List<GameEntity>();

    private void Awake() => gMan = this;

    public void Win() => System.Console.Out.WriteLine("[Game] Win screen: the run is won.");
}

public class CL_UIManager
{
    public UI_Header header = new UI_Header();
}

public class UI_Header
{
    public void ShowText(string text) => System.Console.Out.WriteLine("[Header] " + text);
}

public class DEN_DeathFloor : MonoBehaviour
{
    public static DEN_DeathFloor instance;

    private void Awake() => instance = this;

    public void DeathGooGoAway(string[] args) => gameObject.SetActive(false);
}

public class HandholdManager : MonoBehaviour
{
    [System.Serializable]
    public class HandholdType
    {
        public string name;
        public GameObject prefab;
    }

    public static HandholdManager instance;
    public List<HandholdType> handholdTypes = new List<HandholdType>();

    private void Awake() => instance = this;

    // Objects named handhold... under the root become handholds on the first type's layer.
    public void LoadHandholds(GameObject root)
    {
        GameObject proto = handholdTypes.Count > 0 ? handholdTypes[0].prefab : null;
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
        {
            if (!t.name.StartsWith("handhold", System.StringComparison.OrdinalIgnoreCase) || t.GetComponent<CL_Handhold>() != null) continue;
            t.gameObject.AddComponent<CL_Handhold>();
            if (proto != null) t.gameObject.layer = proto.layer;
        }
    }
}

public class CL_Handhold : MonoBehaviour
{
}

public class ObjectTagger : MonoBehaviour
{
    public List<string> tags = new List<string>();

    public bool HasTag(string tag) => tags.Contains(tag);

    public void AddTag(string tag)
    {
        if (!HasTag(tag)) tags.Add(tag);
    }
}

public class CL_Button : MonoBehaviour
{
    public float pressCooldown;
    public UnityEvent activeEvent = new UnityEvent();
}

public class CL_Lamp : MonoBehaviour
{
    public bool lampActive;
    public float range, curRange, intensity, emissiveMult, bypassLightmap, fadeStart, fadeTarget;
    public int attentuation;
    public Color startColor, color;

    private void Start()
    {
        Light light = gameObject.AddComponent<Light>();
        light.color = color;
        light.range = curRange;
        light.intensity = intensity;
        light.enabled = lampActive;
    }
}

public class UT_SpawnChance : MonoBehaviour
{
    public bool checkOnStart = true;
    public SpawnTable.SpawnSettings spawnSettings = new SpawnTable.SpawnSettings();

    private void Start()
    {
        if (checkOnStart && UnityEngine.Random.value > spawnSettings.spawnChance) gameObject.SetActive(false);
    }
}

public class SpawnTable
{
    [System.Serializable]
    public class SpawnSettings
    {
        public float spawnChance = 1f;
    }
}
