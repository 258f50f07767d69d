/*
 * Shared enums and small interfaces for grid tiles, units, abilities, statuses, player turn phases
 * and world nodes, spread over four namespaces. StatusHook and ElementFlags give each member its
 * own bit so that members can be combined into one value. Every other enum takes implicit
 * sequential values from zero, so its first member is what an unset field holds.
 */
namespace Phalanx.Grid
{
	public enum TileType { Normal, Impassable, Void }
	/// <summary>
	/// GroundType.None is 0, so a LevelTile whose Ground field is never set has no ground type.
	/// </summary>
	public enum GroundType
	{
		None,
		Grass,
		Dirt,
		Sand,
		Water,
		Stone,
		Bog,
		Residue,
		Blight,
		Wood,
		Cobble,
		Flagstone,
		Mountain,
		Snow,
	}
	public enum TileHighlight { None, Cursor, Movement, Attack, Selected }
}

namespace Phalanx.Units
{
	public enum EquipmentSlot
	{
		MainHand,
		OffHand,
		Head,
		Chest,
		Legs,
		Feet,
		Accessory1,
		Accessory2,
		Accessory,
	}

	public enum WeaponGrip { None, OneHanded, TwoHanded }
	public enum AbilitySource { Race, Class, Learned }
	public enum AbilityCategory { Physical, Mental, Defense }
	public enum AbilityVisual { None, Melee, Projectile }
	public enum AbilityAnim { Auto, Attack, Cast, Defend, None, Shout }
	/// <summary>
	/// Values are implicit, counting from 0 in declaration order. Inserting a member mid-list
	/// shifts every later value, which changes the meaning of any data Unity has serialized by
	/// number.
	/// </summary>
	public enum TargetingMode
	{
		SingleEnemy, SingleAlly, AoE, Self,
		SingleCorpse,
		AllEnemies, AllAllies, AllCorpses,
		AoEEnemy, AoEAlly, AoECorpse,
		SingleTarget, SingleNotSelf,
		SingleDowned, AoEDowned, AllDowned,
	}
	public enum TrajectoryType { Direct, Line, Ballistic }
	public enum Faction { Player, Enemy, Neutral }
	public enum WeaponAnimClass { Sword, Unarmed, Greatsword, Spear, DualBlade }
	public enum EffectType { None, Damage, Heal, StatusApply, Lifegain }
	public enum CleanseFilter { None, Buffs, Debuffs, Any }
	public enum UnitAnimationState
	{
		ActiveIdle,
		Idle, Moving, Jumping, Attacking, Casting, Channeling,
		ChannelingRay,
		ChargingIdle, Hit, Blocking, Defending, Shouting, Stunned,
		Victory, Defeat, Down, Dead,
		LeftTurn, RightTurn
	}
	public enum ProjectileVfx { None, Trail, Flame }
	public enum ReactionChoice { None, Dodge, Counter, Block }
	public interface IActionAnimator
	{
		bool IsActing { get; }
		bool IsSettled { get; }
		float ActionImpactDelay { get; }
	}
	/// <summary>
	/// Declared in clockwise compass order, so the values run from North (0) to West (3).
	/// </summary>
	public enum Facing { North, East, South, West }
	public enum FacingRelation { Front, Side, Back }
	public enum ForcedMoveKind { Push, Pull, Knockback, Vacuum }
	public enum VerticalMode { GroundedNoJump, GroundedJump, Aerial }
	public interface IStateLayer { void Process(object context); }
	public enum StatusPolarity { Neutral, Buff, Debuff }
	public enum StatusStacking { Refresh, Stack, Ignore }
	/// <summary>
	/// Each hook is a separate bit. For example, OnApply | OnTurnEnd is 1 | 8 = 9, and None (0)
	/// means no hooks.
	/// </summary>
	[System.Flags] public enum StatusHook
	{
		None = 0,
		OnApply = 1 << 0, OnRemove = 1 << 1,
		OnTurnStart = 1 << 2, OnTurnEnd = 1 << 3,
		OnDamageTaken = 1 << 4, OnHealTaken = 1 << 5,
		OnAction = 1 << 6, OnDeath = 1 << 7,
	}
	public enum CombatStat
	{
		Auto, Strength, Resilience, Spellpower, Warding, Speed, Resolve, Conditioning, Precision, StaminaRatio
	}
	/// <summary>
	/// Eleven single-bit elements, from Fire (1) to Arcane (1 &lt;&lt; 10 = 1024). For example,
	/// Fire | Slashing = 1 + 256 = 257.
	/// </summary>
	[System.Flags] public enum ElementFlags
	{
		None = 0,
		Fire = 1 << 0, Frost = 1 << 1, Poison = 1 << 2, Lightning = 1 << 3,
		Holy = 1 << 4, Dark = 1 << 5,
		Bludgeon = 1 << 6, Piercing = 1 << 7, Slashing = 1 << 8, Earth = 1 << 9,
		Arcane = 1 << 10,
	}
}

namespace Phalanx.Combat
{
	public enum PlayerTurnPhase
	{
		Idle,
		RootMenu,
		MoveSelect,
		AbilityMenu,
		TargetSelect,
		TargetLockSelect,
		AttackPreview,
		ActionResolving,
		FacingSelect
	}
}

namespace Phalanx.Data
{
	public enum WorldNodeKind { Battle, Town }
	public enum JobAbilityUnlock { Innate, Level, Siphon }
}
