using System.Collections.Generic;
using UnityEngine;

namespace Phalanx.Units
{
    public class CharacterState
    {
        readonly IStateLayer[] _layers;

        public PositionLayer     Position    { get; }
        public RaceLayer         Race        { get; }
        public JobLayer          Job         { get; }
        public SpellbookLayer    Spellbook   { get; }
        public LoadoutLayer      Loadout     { get; }
        public PassiveLoadoutLayer PassiveLoadout { get; }
        public EquipmentLayer    Equipment   { get; }
        public ResourceLayer     Resources   { get; }
        public DefenseLayer      Defense     { get; }
        public StatusEffectLayer StatusEffects { get; }

        public CharacterState()
        {
            Position  = new PositionLayer();
            Race      = new RaceLayer();
            Job       = new JobLayer();
            Spellbook = new SpellbookLayer();
            Loadout   = new LoadoutLayer();
            Resources = new ResourceLayer();
            PassiveLoadout = new PassiveLoadoutLayer();
            Equipment = new EquipmentLayer();
            // Defense is built after Resources and Spellbook because it is handed both. Moving
            // this line above them would pass nulls.
            Defense   = new DefenseLayer(Resources, Spellbook);
            StatusEffects = new StatusEffectLayer();

            Spellbook.SetLoadout(Loadout);   // the ability grid picker is always gated by this unit's deck

            // Ordered position → race → job → spellbook → loadout → equipment → resources → defense → passives → status.
            _layers = new IStateLayer[] { Position, Race, Job, Spellbook, Loadout, Equipment, Resources, Defense, PassiveLoadout, StatusEffects };
        }

        /// <summary>The unit's equipped ACTIVE abilities — equipped by ID, resolved through the spellbook. ReactionOnly abilities
        /// are skipped here; everything else is usable on the player turn.</summary>
        public IEnumerable<AbilityData> EquippedActives()
        {
            foreach (var id in Loadout.Actives)
            {
                var a = Spellbook.Get(id);
                // Ids the spellbook cannot resolve are skipped without error. A repeated id in
                // Actives yields the ability twice.
                if (a != null && !a.ReactionOnly) yield return a;
            }
        }

        /// <summary>Generic multi-layer query: run an already-built query context (e.g. an AbilityUseContext) through
        /// every state layer in order; each layer may read and adjust it. Returns the same context.</summary>
        public T Query<T>(T context) where T : class
        {
            // Each layer sees the context as earlier layers left it. StatusEffects runs last, so
            // its writes are never overwritten by another layer.
            foreach (var layer in _layers) layer.Process(context);
            return context;
        }
    }
}
