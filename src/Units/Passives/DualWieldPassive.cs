namespace Phalanx.Units
{
    /// <summary>
    /// Dual wield. Its asset reports <see cref="PassiveSO.GrantsDualWield"/>; the effect
    /// itself has no combat <see cref="Process"/> behaviour.
    /// </summary>
    public class DualWieldPassive : PassiveEffect
    {
        public DualWieldPassive(string id) : base(id) { }
        public override void Process(object context) { }
    }
}
