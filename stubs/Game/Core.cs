// Stand-in for the game's own assembly (Assembly-CSharp), which can't be had here: a small
// simulation with only the types and members the plugin uses. This file: the game manager with
// new game, scene entry, save and load, the player with stamina and health, and the wallet.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using Backend.SaveSystem;
using UnityEngine;
using __Scripts.Script_Managers;

public class TrueSingleton<T> : MonoBehaviour where T : TrueSingleton<T>
{
    public static T Instance { get; private set; }
    protected virtual void Awake() { Instance = (T)this; }
    protected virtual void OnDestroy() { if (Instance == this) Instance = null; }
}

public class GameManager : TrueSingleton<GameManager>
{
    public static bool IsLoadingGame;
    public static bool IsGamePaused;
    /// <summary>Game time in whole seconds, the clock campaign deadlines are kept in.</summary>
    public static ulong WorldSeconds => (ulong)Time.time;
    public bool IsCurrentSceneGameplay;
    public PlayerController playerController;
    /// <summary>The native new-run kit, from the item database's starter entries.</summary>
    public PlayerStarterItems[] starterItems;
    public SaveData LastSave;
    private readonly PlayerMoneySaver moneySaver = new PlayerMoneySaver();
    // The game's GameManager declares 61 members before LoadNewGame; these fields keep that
    // ordinal, which names the compiled closure (<>c__DisplayClass61_0) that the patches look for.
    private int pad0, pad1, pad2, pad3, pad4, pad5, pad6, pad7, pad8, pad9, pad10, pad11, pad12,
        pad13, pad14, pad15, pad16, pad17, pad18, pad19, pad20, pad21, pad22, pad23, pad24, pad25,
        pad26, pad27, pad28, pad29, pad30, pad31, pad32, pad33, pad34, pad35, pad36, pad37, pad38,
        pad39, pad40, pad41, pad42, pad43, pad44, pad45, pad46, pad47, pad48, pad49, pad50, pad51;

    /// <summary>Starts a new run: loads the gameplay scene, gives the starter kit and money, saves.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewGame()
    {
        string run = Guid.NewGuid().ToString("N");
        starterItems ??= TrueSingleton<DatabaseManager>.Instance.ItemDatabase.StarterKit();
        IsLoadingGame = true;
        LoadGameplayScene(() => IsLoadingGame = false, () =>
        {
            InventoryController.playerInventory.PlayerStarterGear(starterItems);
            PlayerWallet.money = 10000;
            SaveGame(new SaveContext(run, true));
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame(SaveData save)
    {
        IsLoadingGame = true;
        LoadGameplayScene(() => IsLoadingGame = false,
            () => moneySaver.LoadDataAt(new SaveContext(save.RunId, false), save));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SaveData SaveGame(SaveContext context)
    {
        SaveData data = new SaveData { RunId = context.RunId };
        moneySaver.SaveDataAt(context, data);
        return LastSave = data;
    }

    private void LoadGameplayScene(Action loaded, Action ready)
    {
        if (playerController != null) Destroy(playerController.gameObject);
        playerController = new GameObject("Player").AddComponent<PlayerController>();
        IsCurrentSceneGameplay = true;
        loaded();
        EnterGameplayScene();
        ready();
    }

    /// <summary>Runs once the gameplay scene is in place, before the run's callback.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterGameplayScene() => Console.WriteLine("[Game] Entered gameplay scene.");
}

public class PlayerController : MonoBehaviour
{
    public Transform Transform => transform;
    private void Awake()
    {
        InventoryController inventory = gameObject.AddComponent<InventoryController>();
        inventory.isPlayerInventory = true;
        InventoryController.playerInventory = inventory;
        gameObject.AddComponent<Stamina>();
        gameObject.AddComponent<Health>();
    }
}

public static class PlayerWallet
{
    public static long money { get; set; }
}

public class Status : MonoBehaviour
{
    public float value = 100f;
    public float maxValue = 100f;
    public float valueIncrease = 10f;
    public float Max
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => maxValue;
    }
}

public class Health : Status
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(float damage) => value = Math.Max(0f, value - damage);
}

public class Stamina : Status
{
    private void Start() => StartCoroutine(RegenCoroutine());
    // The game's Stamina declares 21 members before RegenCoroutine; these fields keep that ordinal,
    // which names the compiled iterator (<RegenCoroutine>d__21) that the patch looks for.
    private float pad0, pad1, pad2, pad3, pad4, pad5, pad6, pad7, pad8, pad9, pad10, pad11, pad12,
        pad13, pad14, pad15, pad16, pad17, pad18, pad19;

    private IEnumerator RegenCoroutine()
    {
        while (true)
        {
            value = Math.Min(Max, value + valueIncrease * Time.deltaTime);
            yield return null;
        }
    }
}

namespace Backend.SaveSystem
{
    public sealed class SaveContext
    {
        public readonly string RunId;
        public readonly bool NewGame;
        public SaveContext(string runId, bool newGame) { RunId = runId; NewGame = newGame; }
    }

    public sealed class SaveData
    {
        public string RunId;
        public long money;
    }

    public class PlayerMoneySaver
    {
        /// <summary>A new game's opening save resets the wallet to the native opening money.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveDataAt(SaveContext context, SaveData data)
        {
            long money = context.NewGame ? 10000 : PlayerWallet.money;
            PlayerWallet.money = money;
            data.money = money;
        }

        public void LoadDataAt(SaveContext context, SaveData data) => PlayerWallet.money = data.money;
    }
}
