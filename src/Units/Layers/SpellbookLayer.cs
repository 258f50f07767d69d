using System.Collections.Generic;

namespace Phalanx.Units
{
    public class SpellbookLayer : IStateLayer
    {
        private readonly Dictionary<string, AbilityData> _abilities
            = new Dictionary<string, AbilityData>();
        private readonly Dictionary<string, AbilitySource> _sources
            = new Dictionary<string, AbilitySource>();

        // The equip rule: an ability counts as equipped only while its key is in
        // the unit's loadout. Null when unwired: every ability counts as equipped.
        private LoadoutLayer _loadout;
        public void SetLoadout(LoadoutLayer loadout) => _loadout = loadout;

        public IEnumerable<AbilityData> Abilities => _abilities.Values;

        // The bookkeeping key for an ability: its persistent Id, falling back to
        // its name for abilities without one. Null for a missing asset.
        public static string KeyOf(AbilityData a)
            => a == null ? null : (!string.IsNullOrEmpty(a.Id) ? a.Id : a.AbilityName);

        // Adds an ability. EXISTING entries win: a second Learn with the same key
        // is a no-op.
        public void Learn(AbilityData ability, AbilitySource source = AbilitySource.Learned)
        {
            string key = KeyOf(ability);
            if (string.IsNullOrEmpty(key)) return;
            if (_abilities.ContainsKey(key)) return;
            _abilities[key] = ability;
            _sources[key] = source;
        }

        public AbilitySource SourceOf(string id)
            => (!string.IsNullOrEmpty(id) && _sources.TryGetValue(id, out var s)) ? s : AbilitySource.Learned;

        // Removes an ability — the inverse of Learn. Also drops its source record
        // so SourceOf can't report a stale origin.
        public void Forget(string abilityId)
        {
            _abilities.Remove(abilityId);
            _sources.Remove(abilityId);
        }

        public bool Has(string abilityId) => _abilities.ContainsKey(abilityId);

        public AbilityData Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            return _abilities.TryGetValue(id, out var byId) ? byId : null;
        }

        // The known, equipped reaction carrying a given built-in power, if any. A
        // reaction counts only while its key is in the loadout; without a loadout
        // every known reaction counts.
        public AbilityData GetBuiltinReaction(ReactionChoice c)
        {
            foreach (var a in _abilities.Values)
                if (a != null && a.UsableAsReaction && a.BuiltinReaction == c
                                 && (_loadout == null || _loadout.HasActive(KeyOf(a))))
                    return a;
            return null;
        }

        public bool HasBuiltinReaction(ReactionChoice c) => GetBuiltinReaction(c) != null;

        public void Process(object context)
        {
            if (context is AbilityUseContext ctx)
                ctx.IsInSpellbook = Has(ctx.AbilityId);
        }
    }
}
