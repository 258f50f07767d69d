using Phalanx.Party;

namespace Phalanx.Core.States
{
    /// <summary>On the title screen: no play time passes.</summary>
    public class MainMenuState : IGameState
    {
        public void Enter() { }
        public void Exit() { }
        public void Tick(float deltaTime) { }
    }

    /// <summary>A state of the run itself: play time passes (whole seconds into
    /// <see cref="RunState.SecondsPlayed"/>, shown on the save cards).</summary>
    public abstract class PlayState : IGameState
    {
        private float _unbanked;

        public virtual void Enter() { }
        public virtual void Exit() { }

        public void Tick(float deltaTime)
        {
            _unbanked += deltaTime;
            long whole = (long)_unbanked;
            if (whole <= 0) return;
            RunState.AddSeconds(whole);
            _unbanked -= whole;
        }
    }

    /// <summary>World map, towns and camp: pausable exploration scenes.</summary>
    public class ExplorationState : PlayState { }

    /// <summary>Deployment and battle.</summary>
    public class CombatState : PlayState { }
}
