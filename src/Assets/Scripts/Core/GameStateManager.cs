using UnityEngine;

namespace Phalanx.Core
{
    /// <summary>
    /// The global state machine over <see cref="IGameState"/>: a transition exits the
    /// current state and enters the next, and the current state ticks every frame.
    /// Lives on the persistent _Managers object; a duplicate destroys itself.
    /// </summary>
    public class GameStateManager : MonoBehaviour
    {
        public static GameStateManager Instance { get; private set; }

        /// <summary>The state the game is in, or null before the first transition.</summary>
        public IGameState Current { get; private set; }

        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>Exit the current state, then enter <paramref name="next"/>.</summary>
        public void Transition(IGameState next)
        {
            Current?.Exit();
            Current = next;
            Current?.Enter();
        }

        private void Update()
        {
            Current?.Tick(Time.deltaTime);
        }
    }
}
