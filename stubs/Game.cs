// Stand-in for the game's own classes (not served by any registry): only the members the plug-in
// calls. Methods that a patch targets do the game's plain work and are kept from inlining.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using NoInline = System.Runtime.CompilerServices.MethodImplAttribute;

public enum InputKey { Back, Rotate, Confirm }

public static class SemiFunc
{
    public enum itemType { drone, orb, cart, item_upgrade, player_upgrade, power_crystal, grenade, melee, healthPack, gun, tracker, mine, pocket_cart, tool, gun_shotgun, vehicle }
    public enum itemVolume { small, medium, large, large_wide, power_crystal, large_high, upgrade, healthPack, large_plus, pocket_cart }
    public enum itemSecretShopType { none, shop_attic }

    // The keys pressed this frame, and the language the game shows.
    public static readonly HashSet<InputKey> Pressed = new();
    public static string Locale = "en-US";

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClient() => PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || IsMasterClient();
    public static bool IsNotMasterClient() => IsMultiplayer() && !IsMasterClient();
    public static bool RunIsLevel() => RunIsLevel(RunManager.instance ? RunManager.instance.levelCurrent : null);
    public static bool RunIsLevel(Level level) => level && RunManager.instance && RunManager.instance.levels.Contains(level);
    public static bool RunIsShop() => RunManager.instance && RunManager.instance.levelCurrent == RunManager.instance.levelShop && RunManager.instance.levelShop;
    public static bool RunIsLobby() => RunManager.instance && RunManager.instance.levelCurrent == RunManager.instance.levelLobby && RunManager.instance.levelLobby;
    public static bool RunIsArena() => RunManager.instance && IsLevelArena(RunManager.instance.levelCurrent);
    public static bool IsLevelArena(Level level) => level && level == RunManager.instance.levelArena;
    public static void StatSyncAll() => GameNet.Synced++;
    public static bool InputDown(InputKey key) => Pressed.Contains(key);
    public static bool NoTextInputsActive() => true;
    public static Vector2 UIMousePosToUIPos() => default;
    public static Vector2 UIGetRectTransformPositionOnScreen(RectTransform rect) => rect.anchoredPosition;
    public static string LocaleGetCode() => Locale;
    public static string PlayerGetSteamID(PlayerAvatar avatar) => avatar.steamID;
    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance.PlayerList;
    public static void ShopUpdateCost() { }
}

// Counts the stat syncs sent to the other players.
public static class GameNet { public static int Synced; }

public class Level : UnityEngine.Object { public Level(string name) => this.name = name; }

public class GameManager : MonoBehaviour
{
    public enum LobbyTypes { Private, Public, PublicLAN, Steam }
    public static GameManager instance;
    public int maxPlayers = 6;
    public int maxPlayersPhoton = 6;
    private bool connectRandom;

    [NoInline(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    public void SetMaxPlayers(int players)
    {
        maxPlayers = players;
        if (PhotonNetwork.CurrentRoom != null) PhotonNetwork.CurrentRoom.MaxPlayers = players;
    }
}

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, RunLevel, Tutorial, LobbyMenu, MainMenu, Shop, Recording }
    public static RunManager instance;
    public Level levelCurrent, levelShop, levelLobby, levelArena, levelRecording;
    public List<Level> levels = new();
    public int levelsCompleted;
    private bool restarting, restartingDone, moonLevelChanged;
    public int moonLevel;
    private RunManagerPUN runManagerPUN;
    // The levels ChangeLevel moved to, with how.
    public readonly List<(bool completed, bool failed, ChangeLevelType type)> changes = new();

    private void Awake() => instance = this;

    [NoInline(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        changes.Add((_completedLevel, _levelFailed, _changeLevelType));
        if (_completedLevel) levelsCompleted++;
        if (_levelFailed && levelCurrent != levelArena)
        {
            levelCurrent = levelArena;
            StatsManager.instance?.SaveFileSave();
        }
        else if (_levelFailed) levelCurrent = levelLobby;
        else levelCurrent = _changeLevelType == ChangeLevelType.Shop ? levelShop : levels.FirstOrDefault();
    }

    public void UpdateMoonLevel() => moonLevel = levelsCompleted / 5;

    [NoInline(MethodImplOptions.NoInlining)]
    public void RestartScene() => restarting = true;

    [NoInline(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public class RunManagerPUN : MonoBehaviourPun { }

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public List<GameManager.LobbyTypes> savedLobbyTypes = new() { GameManager.LobbyTypes.Private };
    public Dictionary<string, Item> itemDictionary = new();
    public Dictionary<string, int> itemsPurchased = new();
    public Dictionary<string, int> playerHealth = new();
    public Dictionary<string, int> playerUpgradeHealth = new();
    public string folderPath = "Items/";
    private string saveFileCurrent;
    // How often the save was written and loaded.
    public int saves, loads;

    private void Awake() => instance = this;

    public void ItemPurchase(string itemName) => itemsPurchased[itemName] = itemsPurchased.GetValueOrDefault(itemName) + 1;
    public int GetItemsUpgradesPurchasedTotal(string itemName) => itemsPurchased.GetValueOrDefault(itemName);
    public void ResetAllStats() => itemsPurchased.Clear();
    public void LoadGame(string fileName, List<string> backupList)
    {
        saveFileCurrent = fileName;
        loads++;
    }

    [NoInline(MethodImplOptions.NoInlining)]
    public void SaveFileSave() => saves++;

    public void PlayerInventoryUpdate(string steamID, string itemName, int spot, bool sync = true) { }
    public int GetPlayerMaxHealth(string steamID) => playerUpgradeHealth.GetValueOrDefault(steamID);
    public int GetPlayerHealth(string steamID) => playerHealth.GetValueOrDefault(steamID, 100);
}

public class DataDirector : MonoBehaviour
{
    public static DataDirector instance;
    // Whether the last check deleted the save.
    public bool deleted;
    private void Awake() => instance = this;

    [NoInline(MethodImplOptions.NoInlining)]
    public void SaveDeleteCheck(bool _leaveGame) => deleted = true;
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    public bool syncStripPlayers;
    private void Awake() => instance = this;
    public void SyncAllDictionaries() => GameNet.Synced++;

    private class ItemSpawn
    {
        public PrefabRef prefab;
        public Vector3 position;
        public Quaternion rotation;
    }

    // What the shop put on its shelves and floor.
    public readonly List<Item> shopSpawned = new();

    private void SpawnShopItem(ItemVolume volume, List<Item> pool, int index, bool isSecret, List<ItemSpawn> spawns)
    {
        var item = pool.FirstOrDefault(i => i.itemVolume == volume.itemVolume);
        if (item == null) return;
        pool.Remove(item);
        var spawn = new ItemSpawn { prefab = item.prefab, position = volume.transform.position, rotation = volume.transform.rotation };
        if (spawns != null) spawns.Add(spawn);
        else ItemSpawnApply(spawn);
    }

    private void ItemSpawnApply(ItemSpawn spawn)
    {
        if (ShopManager.instance.catalog.FirstOrDefault(i => i.prefab == spawn.prefab) is { } item) shopSpawned.Add(item);
    }

    // Fills each shelf volume from the pools.
    [NoInline(MethodImplOptions.NoInlining)]
    private void ShopPopulateItemVolumes(List<ItemSpawn> _spawns)
    {
        var shop = ShopManager.instance;
        foreach (var volume in shop.itemVolumes)
            SpawnShopItem(volume, shop.potentialItems, 0, false, _spawns);
        _spawns?.ForEach(ItemSpawnApply);
    }

    public void ShopPopulate() => ShopPopulateItemVolumes(null);
}

public class PrefabRef
{
    public string ResourcePath;
    public GameObject Prefab;
    public bool IsValid() => Prefab;
}

public class Value : UnityEngine.Object { public float valueMin, valueMax; }

public class Item : UnityEngine.Object
{
    public bool disabled;
    public bool physicalItem = true;
    public PrefabRef prefab;
    public string itemName;
    public LocalizedString itemNameLocalized;
    public SemiFunc.itemType itemType;
    public SemiFunc.itemVolume itemVolume;
    public SemiFunc.itemSecretShopType itemSecretShopType;
    public Value value;
    public bool maxPurchase;
    public int maxPurchaseAmount;
    public Quaternion spawnRotationOffset = Quaternion.identity;
}

public class ItemVolume : MonoBehaviour { public SemiFunc.itemVolume itemVolume; }

public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    public List<Item> purchasedItems = new();
    public List<ItemVolume> itemVolumes = new();
    private void Awake() => instance = this;

    // Lists what the team bought, from the stats.
    [NoInline(MethodImplOptions.NoInlining)]
    public void GetPurchasedItems()
    {
        purchasedItems.Clear();
        foreach (var (name, count) in StatsManager.instance.itemsPurchased)
            if (StatsManager.instance.itemDictionary.TryGetValue(name, out var item))
                purchasedItems.AddRange(Enumerable.Repeat(item, count));
    }
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public List<Item> catalog = new();
    public List<Item> potentialItems = new(), potentialItemConsumables = new(), potentialItemUpgrades = new(), potentialItemHealthPacks = new();
    public Dictionary<SemiFunc.itemSecretShopType, List<Item>> potentialSecretItems = new();
    public Dictionary<SemiFunc.itemSecretShopType, List<ItemVolume>> secretItemVolumes = new();
    public List<ItemVolume> itemVolumes = new();
    public int totalCurrency;
    public int itemSpawnTargetAmount = 8, itemConsumablesAmount = 6, itemUpgradesAmount = 3, itemHealthPacksAmount = 3;
    private void Awake() => instance = this;

    // Gathers the items the budget affords into their pools.
    [NoInline(MethodImplOptions.NoInlining)]
    private void GetAllItemsFromStatsManager()
    {
        foreach (var item in StatsManager.instance.itemDictionary.Values)
        {
            if (item.value && item.value.valueMin > totalCurrency) continue;
            (item.itemType switch
            {
                SemiFunc.itemType.item_upgrade => potentialItemUpgrades,
                SemiFunc.itemType.healthPack => potentialItemHealthPacks,
                SemiFunc.itemType.power_crystal => potentialItemConsumables,
                _ => potentialItems,
            }).Add(item);
        }
    }

    public void ShopInitialize() => GetAllItemsFromStatsManager();
}

public class PlayerAvatar : MonoBehaviourPun
{
    public static PlayerAvatar instance;
    public string steamID;
    private bool isDisabled, deadSet, spectating, outroDone;
    private Vector3 LastNavmeshPosition;
    public PlayerAvatarVisuals playerAvatarVisuals;
    private PlayerDeathHead playerDeathHead;
    private PlayerTumble tumble;
    public RoomVolumeCheck RoomVolumeCheck;
    public new PhotonView photonView => GetComponent<PhotonView>();

    [NoInline(MethodImplOptions.NoInlining)]
    public void ChatMessageSpeak(string _message, bool crouching = false) { }

    [NoInline(MethodImplOptions.NoInlining)]
    public void LoadingLevelAnimationCompletedRPC(PhotonMessageInfo _info = default) { }

    public void Spawn(Vector3 position, Quaternion rotation, bool isPlayerWaitingForSpawn) => transform.SetPositionAndRotation(position, rotation);

    public void PlayerDeathRPC(int enemyIndex) => deadSet = true;
}

public class PlayerAvatarVisuals : MonoBehaviour { private PlayerAvatarRightArm playerAvatarRightArm; }
public class PlayerAvatarRightArm : MonoBehaviour { public MapToolController mapToolController; }
public class MapToolController : MonoBehaviour { private bool Active; }
public class PlayerDeathHead : MonoBehaviour { public PlayerAvatar playerAvatar; }
public class PlayerTumble : MonoBehaviour { public PlayerAvatar playerAvatar; }

public class RoomVolume : MonoBehaviour { public bool Truck, Extraction; }

public class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new();
    private bool inTruck, inExtractionPoint;

    // Finds the room volumes the object stands in.
    [NoInline(MethodImplOptions.NoInlining)]
    private void CheckSet()
    {
        CurrentRooms.Clear();
        foreach (var hit in Physics.OverlapSphere(transform.position, 0.1f, LayerMask.GetMask("RoomVolume")))
            if (hit.GetComponentInParent<RoomVolume>() is { } room && !CurrentRooms.Contains(room)) CurrentRooms.Add(room);
        inTruck = CurrentRooms.Any(r => r.Truck);
        inExtractionPoint = CurrentRooms.Any(r => r.Extraction);
    }

    public void Check() => CheckSet();
}

public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    private int batteryLifeInt = 6;
    public int batteryBars = 6;

    // Takes one bar off.
    [NoInline(MethodImplOptions.NoInlining)]
    public void RemoveFullBar()
    {
        if (batteryLifeInt <= 0) return;
        batteryLifeInt--;
        batteryLife = 100f * batteryLifeInt / batteryBars;
    }

    public void BatteryFullPercentChangeRPC(int bars, bool charge, float life, bool fromHost)
    {
        batteryLifeInt = bars;
        batteryLife = life;
    }
}

public class RoundDirector : MonoBehaviourPun
{
    public static RoundDirector instance;
    private ExtractionPoint extractionPointCurrent;
    private bool debugInfiniteBattery, extractionPointActive, allExtractionPointsCompleted;
    private int extractionPointSurplus;
    public List<GameObject> dollarHaulList = new();
    public List<GameObject> valuableBoxHaulList = new();

    [NoInline(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    // Makes the requested point the current one.
    [NoInline(MethodImplOptions.NoInlining)]
    public void RequestExtractionPointActivationRPC(int photonViewID)
    {
        var point = PhotonView.Find(photonViewID)?.GetComponent<ExtractionPoint>();
        if (!point) return;
        extractionPointCurrent = point;
        extractionPointActive = true;
        point.StateSet(ExtractionPoint.State.Active);
    }
}

public class Sound { public readonly List<Vector3> played = new(); public void Play(Vector3 position) => played.Add(position); }

public class ExtractionPoint : MonoBehaviourPun
{
    public enum State { Idle, Active, Success, Warning, Cancel, Extracting, SuccessDelay, Fail, Complete, Completed, Failed, Finished, HaulComplete, LastPoint, Surplus, TaxReturn }
    private State currentState, stateSetTo;
    private bool isShop, haulGoalFetched, taxReturn;
    public bool isLocked;
    private int haulCurrent;
    public int haulGoal;
    private float successDelay = 1.5f;
    public AnimationCurve buttonPressAnimationCurve = new();
    public Sound soundButton = new();
    public Transform shopStation, shopButton;
    // The haul goal fetched with the point.
    public void GoalSet(int goal, int haul) { haulGoal = goal; haulCurrent = haul; haulGoalFetched = true; }

    private void StateSet(State state) => stateSetTo = currentState = state;
    internal void StateSetInternal(State state) => StateSet(state);

    // Counts the success delay down while the haul meets the goal, then heads into SuccessDelay.
    [NoInline(MethodImplOptions.NoInlining)]
    private void HaulChecker()
    {
        if (!haulGoalFetched || haulCurrent < haulGoal) return;
        successDelay -= Time.deltaTime;
        if (successDelay <= 0f) stateSetTo = State.SuccessDelay;
    }

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (currentState == State.Active) HaulChecker();
        currentState = stateSetTo;
    }

    [NoInline(MethodImplOptions.NoInlining)]
    private void ShopSetup() { }

    [NoInline(MethodImplOptions.NoInlining)]
    public void DestroyAllPhysObjectsInHaulList() { }

    [NoInline(MethodImplOptions.NoInlining)]
    public void SpawnExtractingVisuals(PhysGrabObject target) { }

    [NoInline(MethodImplOptions.NoInlining)]
    public void ActivateTheFirstExtractionPointAutomaticallyWhenAPlayerLeaveTruck() { }
}

internal static class ExtractionPointExtensions
{
    internal static void StateSet(this ExtractionPoint point, ExtractionPoint.State state) => point.StateSetInternal(state);
}

public class ValuableObject : MonoBehaviour
{
    private float dollarValueCurrent;
    private bool dollarValueSet, discovered;
    private RoomVolumeCheck roomVolumeCheck;
    public void DollarValueSet(float value) { dollarValueCurrent = value; dollarValueSet = true; roomVolumeCheck = GetComponent<RoomVolumeCheck>(); }
}

public class CosmeticWorldObject : MonoBehaviour { private RoomVolumeCheck roomVolumeCheck; }

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new();
    public Rigidbody rb;
    public float kinematicFor;
    private void Awake() => rb = GetComponent<Rigidbody>();
    public void DestroyPhysGrabObject() => Destroy(gameObject);
    public void OverrideKinematic(float time) => kinematicFor = time;
    public void Teleport(Vector3 position, Quaternion rotation) => transform.SetPositionAndRotation(position, rotation);
}

public class PhysGrabObjectImpactDetector : MonoBehaviour { public float disabledFor; public void ImpactDisable(float time) => disabledFor = time; }

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    private Camera playerCamera;
    private LayerMask mask;
    public float grabRange = 4f;
    private void Awake() => instance = this;
}

public class ValueScreen : MonoBehaviour
{
    public int shown;
    [NoInline(MethodImplOptions.NoInlining)]
    public void UpdateValue(int newValue) => shown = newValue;
}

public class PhysGrabCart : MonoBehaviour
{
    private Transform inCart;
    public bool isSmallCart;
    public ValueScreen valueScreen;
    public int haulCurrent;

    // Counts the value of the valuables in the basket and shows it.
    [NoInline(MethodImplOptions.NoInlining)]
    private void ObjectsInCart()
    {
        haulCurrent = 0;
        if (valueScreen) valueScreen.UpdateValue(haulCurrent);
    }

    private void Update() => ObjectsInCart();
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    private Vector3 physDisabledPosition = new(0, -500, 0);
    private void Awake() => instance = this;
}

public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;
    private bool chatActive;
    private void Awake() => instance = this;
}

public class Enemy : MonoBehaviour
{
    private EnemyHealth Health;
    public Transform CustomValuableSpawnTransform, CenterTransform;
    private void Awake() => Health = GetComponent<EnemyHealth>();
}

public class EnemyHealth : MonoBehaviourPun
{
    public int health = 100;
    private int healthCurrent = 100;
    private int spawnValuableCurrent;
    private Enemy enemy;
    private void Awake() => enemy = GetComponent<Enemy>();

    [NoInline(MethodImplOptions.NoInlining)]
    public void Hurt(int _damage, Vector3 _hurtDirection) => healthCurrent = Math.Max(0, healthCurrent - _damage);

    // Marks the orb spawned by the death.
    public void SpawnValuable() => spawnValuableCurrent++;

    [NoInline(MethodImplOptions.NoInlining)]
    public void DeathRPC(PhotonMessageInfo _info = default) { }
}

public class EnemyParent : MonoBehaviourPun
{
    private Enemy Enemy;
    private bool Spawned = true;
    public float DespawnedTimeMin = 60f, DespawnedTimeMax = 120f, DespawnedTimer;
    private void Awake() => Enemy = GetComponentInChildren<Enemy>(true);

    // A dead enemy's despawn drops its orb.
    [NoInline(MethodImplOptions.NoInlining)]
    public void Despawn()
    {
        Spawned = false;
        var health = Enemy ? Enemy.GetComponent<EnemyHealth>() : null;
        if (health && health.GetComponent<EnemyHealth>() is { } h && (int)typeof(EnemyHealth).GetField("healthCurrent", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(h) <= 0)
            h.SpawnValuable();
        DespawnedTimerSet(UnityEngine.Random.Range(DespawnedTimeMin, DespawnedTimeMax) * 0.1f);
    }

    [NoInline(MethodImplOptions.NoInlining)]
    public void Spawn() => Spawned = true;

    [NoInline(MethodImplOptions.NoInlining)]
    public void DespawnedTimerSet(float _time, bool _min = false) => DespawnedTimer = _time;

    [NoInline(MethodImplOptions.NoInlining)]
    public void DisableDecrease(float _time) => DespawnedTimer -= _time;

    public void DespawnRPC() => Spawned = false;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    private float despawnedTimeMultiplier = 1f;
    public List<EnemyParent> enemiesSpawned = new();
    private void Awake() => instance = this;
}

public class LevelPoint : MonoBehaviour { public bool Truck; }

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new();
    public GameObject PlayerDeathHeadPrefab, PlayerTumblePrefab;
    public int playerSpawns;
    private void Awake() => Instance = this;

    [NoInline(MethodImplOptions.NoInlining)]
    private void Start() => Generated = true;

    [NoInline(MethodImplOptions.NoInlining)]
    public void PlayerSpawn() => playerSpawns++;

    [NoInline(MethodImplOptions.NoInlining)]
    public void ModulesReadyRPC(PhotonMessageInfo _info = default) { }
}

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
    public Type VolumeType;
}

public class ValuablePropSwitch : MonoBehaviour { }

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<ValuableObject> valuableList = new();
    public int cosmeticWorldObjectsLevelLoopsMax;
    public GameObject valuablePrefab;
    private void Awake() => instance = this;

    [NoInline(MethodImplOptions.NoInlining)]
    private void SpawnValuable(ValuableObject _valuable, ValuableVolume _volume, string _path)
    {
        if (_valuable) valuableList.Add(Instantiate(_valuable, _volume.transform.position, _volume.transform.rotation));
    }

    // Puts a valuable in every Medium or larger volume.
    [NoInline(MethodImplOptions.NoInlining)]
    private void VolumesAndSwitchSetup()
    {
        foreach (var volume in FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None))
            if (volume.VolumeType >= ValuableVolume.Type.Medium) SpawnValuable(valuablePrefab ? valuablePrefab.GetComponent<ValuableObject>() : null, volume, "");
    }

    public void SetupHost() => VolumesAndSwitchSetup();
}

public class ItemAttributes : MonoBehaviourPun
{
    public Item item;
    private string itemAssetName;
    private int value;
    private void Awake() => itemAssetName ??= item ? item.name : name;
}

public class MapCustomEntity : MonoBehaviour
{
    public int logicRuns;
    public IEnumerator Logic()
    {
        logicRuns++;
        yield break;
    }
}

public class MapCustom : MonoBehaviour { private MapCustomEntity mapCustomEntity; }

public class Map : MonoBehaviour
{
    public static Map Instance;
    public bool Active;
    private void Awake() => Instance = this;
    public void ActiveSet(bool active) => Active = active;

    // Adds the object's marker to the map.
    [NoInline(MethodImplOptions.NoInlining)]
    public void AddCustom(MapCustom mapCustom, Sprite sprite, Color color)
    {
        var entity = new GameObject("Map Custom Entity").AddComponent<MapCustomEntity>();
        entity.transform.SetParent(transform);
        typeof(MapCustom).GetField("mapCustomEntity", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(mapCustom, entity);
    }
}

public class Sprite : UnityEngine.Object { }

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End, EndWait, Death }
    public static GameDirector instance;
    public gameState currentState = gameState.Main;
    public List<PlayerAvatar> PlayerList = new();
    private void Awake() => instance = this;
}

public class SpectateCamera : MonoBehaviour
{
    public enum State { Head, Normal }
    public static SpectateCamera instance;
    public State currentState = State.Normal;
    private PlayerAvatar player;
    private void Awake() => instance = this;
    public bool CheckState(State state) => currentState == state;
}

public class DirtFinderMapPlayer : MonoBehaviour
{
    public static DirtFinderMapPlayer Instance;
    private Transform PlayerTransform;
    private void Awake() => Instance = this;
}

public class HaulUI : MonoBehaviour { public static HaulUI instance; public Vector2 showPosition; private void Awake() => instance = this; }
public class GoalUI : MonoBehaviour { public static GoalUI instance; public Vector2 showPosition; private void Awake() => instance = this; }

public class PlayerNameChecker : MonoBehaviour
{
    public bool namesShown;

    // Hides the names while the map is up.
    [NoInline(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var map = Map.Instance;
        namesShown = !map || !map.Active;
    }
}

public class WorldSpaceUIChild : MonoBehaviour
{
    private Vector3 worldPosition;
    protected virtual void Update() => transform.position = worldPosition;
}

public class WorldSpaceUIValueLost : WorldSpaceUIChild
{
    private TextMeshProUGUI text;
    private Color textColor;
    private int value;
    internal void Set(int amount, TextMeshProUGUI label) { value = amount; text = label; label.text = "-$" + amount; }
}

public class WorldSpaceUITTS : WorldSpaceUIChild
{
    private TextMeshProUGUI text;
    private void Awake() => text = GetComponentInChildren<TextMeshProUGUI>(true);
}

public class WorldSpaceUIParent : MonoBehaviour
{
    public static WorldSpaceUIParent instance;
    public GameObject TTSPrefab;
    private List<WorldSpaceUIValueLost> valueLostList = new();
    private void Awake() => instance = this;

    public void ValueLostCreate(Vector3 position, int value)
    {
        var popup = new GameObject("Value Lost").AddComponent<WorldSpaceUIValueLost>();
        popup.transform.SetParent(transform, false);
        popup.Set(value, popup.gameObject.AddComponent<TextMeshProUGUI>());
        valueLostList.Add(popup);
    }
}

public class ShopKeycardDoor : MonoBehaviourPun
{
    public enum State { Closed, Opening, Open }
    public static ShopKeycardDoor instance;
    private State currentState;
    private void Awake() => instance = this;
}

public class ItemValuableBox : MonoBehaviour { public float CurrentValue; }

public class ItemEquippable : MonoBehaviourPun
{
    public enum ItemState { Idle, Equipping, Equipped, Unequipping }
    public PlayerAvatar owner;
    private int inventorySpotIndex = -1;
    private bool isForceUnequipping;
    private Vector3 teleportPosition;
    private float teleportPositionForcedTimer;
    public bool IsEquipped() => owner;
    public PlayerAvatar GetOwnerPlayerAvatar() => owner;
    public void RPC_UpdateItemState(int state, int spot, int ownerId) { if (state != (int)ItemState.Equipped) owner = null; }
}

public class UpgradeStand : MonoBehaviour { private int rerollCount, maxRerollCount; }

public class ItemMelee : MonoBehaviour
{
    public enum State { Idle, Broken }
    public State currentState;
}

public class SpawnPoint : MonoBehaviour { public bool debug; }
public class TruckSafetySpawnPoint : MonoBehaviour { public static TruckSafetySpawnPoint instance; private void Awake() => instance = this; }
public class TruckDoor : MonoBehaviour { private bool introActivationDone; }
public class BreakableFloor : MonoBehaviour { }

public class TruckScreenText : MonoBehaviour
{
    public readonly List<string> messages = new();
    [NoInline(MethodImplOptions.NoInlining)]
    public void ChatMessageLevel() => messages.Add("level");
    [NoInline(MethodImplOptions.NoInlining)]
    public void ChatMessageShop() => messages.Add("shop");
}

public class NetworkManager : MonoBehaviourPunCallbacks
{
    public static NetworkManager instance;
    public int runObjectCleanups;
    private void Awake() => instance = this;

    [NoInline(MethodImplOptions.NoInlining)]
    public override void OnPlayerEnteredRoom(Player newPlayer) { }

    [NoInline(MethodImplOptions.NoInlining)]
    public override void OnPlayerLeftRoom(Player otherPlayer) { }

    [NoInline(MethodImplOptions.NoInlining)]
    public void DestroyRunObjects() => runObjectCleanups++;
}

public struct SteamId
{
    public ulong Value;
    public bool IsValid => Value != 0;
    public override string ToString() => Value.ToString();
}

public struct Lobby { public SteamId Id { get; set; } }

public class SteamLobbyManager : MonoBehaviour
{
    public static SteamLobbyManager instance;
    private Lobby currentLobby;
    public bool locked = true;
    private void Awake() => instance = this;
    public void UnlockLobby(bool open) => locked = false;
    public void LockLobby() => locked = true;
}

public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance;
    private readonly List<Action> callbacks = new();
    private void Awake() => instance = this;
    public void AddLocalizationChangedCallback(Action callback) => callbacks.Add(callback);
    public void RemoveLocalizationChangedCallback(Action callback) => callbacks.Remove(callback);

    public void SetLocale(string code)
    {
        SemiFunc.Locale = code;
        foreach (var callback in callbacks.ToList()) callback();
    }
}
