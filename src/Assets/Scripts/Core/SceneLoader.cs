using System.Collections;
using Phalanx.Core.States;
using Phalanx.Data;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Persistent service that transitions between game scenes and passes a level
/// to the next one via <see cref="PendingLevel"/> (no static hand-off). Every
/// scene can use it: the combat scene reads the level and loads it into the
/// grid on start.
///
/// This is the single place where event channels, input and dialogue gates
/// are reset between scenes.
/// </summary>
public class SceneLoader : MonoBehaviour
{
    /// <summary>Global instance. Survives scene changes; a duplicate destroys
    /// itself.</summary>
    public static SceneLoader Instance { get; private set; }

    /// <summary>The level awaiting the next combat scene, or null for fallback
    /// content. Set by <see cref="LoadCombat"/>, read by the combat scene's
    /// CombatBootstrap on start.</summary>
    public LevelDataSO PendingLevel { get; private set; }

    private void Awake()
    {
        if (Instance != null) { Destroy(gameObject); return; }
        Instance = this;
    }

    /// <summary>Enter combat on a level. The combat scene loads it via
    /// CombatBootstrap → LevelGridLoader.</summary>
    public void LoadCombat(LevelDataSO level, string sceneName = "Combat")
    {
        LoadScene(sceneName, level);
    }

    /// <summary>Transition to any scene, passing an optional level. The next
    /// scene pulls <see cref="PendingLevel"/> on start if it cares.</summary>
    public void LoadScene(string sceneName, LevelDataSO level = null)
    {
        PendingLevel = level;
        StartCoroutine(LoadAsync(sceneName));
    }

    /// <summary>Reload the current scene, keeping the pending level unless
    /// another one is given.</summary>
    public void ReloadCurrent(LevelDataSO level = null)
    {
        LoadScene(SceneManager.GetActiveScene().name, level ?? PendingLevel);
    }

    private IEnumerator LoadAsync(string sceneName)
    {
        // The one place per-battle content state resets.
        Phalanx.Core.EventBus.Clear();
        Phalanx.Core.CombatInput.Reset();
        Phalanx.Core.DialogueGate.Reset();
        yield return SceneManager.LoadSceneAsync(sceneName);
    }
}
