namespace Phalanx.Units
{
    public abstract class PassiveEffect
    {
        public string Id { get; }
        protected Unit Owner { get; private set; }

        protected PassiveEffect(string id) => Id = id;

        public virtual void OnEquip(Unit owner)   => Owner = owner;
        public virtual void OnUnequip()           { }
        public abstract void Process(object context);

        // Multiplier on an ability category's stamina cost; 1 = unchanged.
        public virtual float StaminaCostMultiplier(AbilityCategory category) => 1f;
        public virtual System.Collections.Generic.IEnumerable<AbilityEffect> OnHitEffects
            => System.Array.Empty<AbilityEffect>();

        /// <summary>Memory this passive ADDS while equipped; the default adds none.</summary>
        public virtual int MemoryBonus => 0;
    }
}
