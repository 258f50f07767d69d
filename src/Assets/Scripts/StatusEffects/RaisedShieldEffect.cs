namespace Phalanx.Units
{
    /// <summary>
    /// Applied when a unit uses the Raise Shield action. Raises block chance by facing and sets
    /// a high block amount against physical damage.
    /// </summary>
    public class RaisedShieldEffect : StatusEffect
    {
        public RaisedShieldEffect(int duration = 1) : base("raised_shield", duration) { }

        public override void Process(object context)
        {
            if (context is DamageReceiveContext dr &&
                dr.Packet != null &&
                dr.Packet.Category == AbilityCategory.Physical)
            {
                // Block chance by facing: front 95, side 60, otherwise 25.
                int blockChance;
                switch (dr.FacingRelation)
                {
                    case FacingRelation.Front:    blockChance = 95; break;
                    case FacingRelation.Side:     blockChance = 60; break;
                    default:                       blockChance = 25; break;
                }

                dr.BlockChance = System.Math.Max(dr.BlockChance, blockChance);

                // Set a high block amount.
                dr.BlockAmount = System.Math.Max(dr.BlockAmount, 9999);

                // Blocking costs no stamina.
                dr.BlockStaminaCost = 0;
            }
        }
    }
}
