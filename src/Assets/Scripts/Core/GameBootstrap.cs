using Phalanx.Core.States;
using UnityEngine;

/// <summary>
/// Enters the configured starting game state (main menu or combat) on start.
/// </summary>
public class GameBootstrap : MonoBehaviour
{
    private enum StartState { MainMenu, Combat }
    [SerializeField] private StartState _startState = StartState.Combat;

    private void Start()
    {
        Phalanx.Core.IGameState initial = _startState == StartState.Combat
            ? new CombatState()
            : new MainMenuState();

        Phalanx.Core.GameStateManager.Instance.Transition(initial);
    }
}
