// Stand-in for the game's own types (StartOfRound, RoundManager, HUDManager, the enemy, item and
// player types). Plain data with the fields the plugin reads, and the little behaviour that the
// plugin relies on. Not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
    public GameObject nestSpawnPrefab;
    public bool requireNestObjectsToSpawn;
    public float PowerLevel = 1f;
    public int MaxCount = 1;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
}

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public bool isScrap;
    public int minValue;
    public int maxValue;
    public int creditsWorth;
    public Vector3 restingRotation;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead;
}

public class EnemyAINestSpawnObject : MonoBehaviour
{
    public EnemyType enemyType;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public float fallTime;
    public bool isInFactory;
    public bool isInShipRoom;
    public bool isInElevator;
    public int scrapValue;
    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;
}

public class Terminal : NetworkBehaviour
{
    public Item[] buyableItemsList = new Item[0];
}

public class DeadBodyInfo : MonoBehaviour
{
    public Rigidbody[] bodyParts = new Rigidbody[0];
}

/// <summary>The voice chat's per-player playback state.</summary>
public class VoicePlayerState
{
    public float Volume { get; set; } = 1f;
}

/// <summary>The voice source's in-game settings; set2D plays it without position.</summary>
public class VoiceChatIngameSettings : MonoBehaviour
{
    public bool set2D;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; set; }
    public GameObject HUDContainer;
    public TextMeshProUGUI tipsPanelHeader;
    public AudioSource UIAudio;
    public AudioClip[] tipsSFX = new AudioClip[0];
    /// <summary>Stand-in only: the latest tip shown.</summary>
    public string LastTip;

    void Awake() => Instance = this;

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        LastTip = headerText + ": " + bodyText;
        Debug.Log("[tip] " + LastTip);
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; set; }
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public List<EnemyAINestSpawnObject> enemyNestSpawnObjects = new List<EnemyAINestSpawnObject>();
    public System.Random AnomalyRandom;
    public float scrapValueMultiplier = 1f;
    public float totalScrapValueInLevel;

    void Awake() => Instance = this;

    /// <summary>Instantiates the enemy's prefab, spawns it on the network and lists it.</summary>
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        GameObject enemy = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(new Vector3(0f, yRot, 0f)), null);
        NetworkObject networkObject = enemy.GetComponent<NetworkObject>();
        networkObject.Spawn(true);
        SpawnedEnemies.Add(enemy.GetComponent<EnemyAI>());
        return networkObject;
    }

    /// <summary>Plays a random clip of the list; here it prints what it plays.</summary>
    public static int PlayRandomClip(AudioSource audioSource, AudioClip[] clipsArray, bool randomize = true, float oneShotVolume = 1f, int audibleNoiseID = 0, int maxIndex = 1000)
    {
        int index = UnityEngine.Random.Range(0, Math.Min(maxIndex, clipsArray.Length));
        Debug.Log("[sound] " + clipsArray[index].name);
        return index;
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; set; }
    public bool shipHasLanded;
    public bool allPlayersDead;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public AllItemsList allItemsList;
    public Transform propsContainer;

    void Awake() => Instance = this;

    /// <summary>The game's plain voice rule: a living listener hears the living (volume 1) and
    /// not the dead (volume 0); a dead listener hears everyone. Every voice is 3D.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerVoiceEffects()
    {
        if (localPlayerController == null) return;
        bool listenerDead = localPlayerController.isPlayerDead;
        foreach (PlayerControllerB player in allPlayerScripts)
        {
            if (player == null || player == localPlayerController || player.voicePlayerState == null) continue;
            player.voicePlayerState.Volume = listenerDead || !player.isPlayerDead ? 1f : 0f;
            if (player.currentVoiceChatAudioSource != null) player.currentVoiceChatAudioSource.spatialBlend = 1f;
            if (player.currentVoiceChatIngameSettings != null) player.currentVoiceChatIngameSettings.set2D = false;
        }
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public bool isPlayerDead;
        public bool isPlayerControlled = true;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public DeadBodyInfo deadBody;
        public PlayerControllerB spectatedPlayerScript;
        public AudioSource currentVoiceChatAudioSource;
        public VoiceChatIngameSettings currentVoiceChatIngameSettings;
        public VoicePlayerState voicePlayerState = new VoicePlayerState();
        private float spectatedPlayerDeadTimer;

        // A dead local player's camera stays on a dead target's body for 1.5 s, then moves on.
        void Update()
        {
            if (!isPlayerDead || StartOfRound.Instance == null || StartOfRound.Instance.localPlayerController != this) return;
            if (spectatedPlayerScript != null && !spectatedPlayerScript.isPlayerDead) return;
            spectatedPlayerDeadTimer += Time.deltaTime;
            if (spectatedPlayerDeadTimer >= 1.5f) SetWhoToSpectate();
        }

        /// <summary>Keeps a target that died less than 1.5 s ago, else moves the camera to the
        /// next living player.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetWhoToSpectate()
        {
            if (spectatedPlayerScript != null && spectatedPlayerDeadTimer < 1.5f) return;
            PlayerControllerB next = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p => p != null && p.isPlayerControlled && !p.isPlayerDead);
            if (next == null) return;
            spectatedPlayerScript = next;
            spectatedPlayerDeadTimer = 0f;
        }

        public void SetSpectatedPlayerEffects(bool allPlayersDead = false) { }
    }
}
