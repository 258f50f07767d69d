using System;
using UnityEngine;
using Phalanx.Grid;
using Phalanx.Units;

namespace Phalanx.Data
{
	/// <summary>A skill a job teaches.</summary>
	[Serializable]
	public struct JobAbilityGrant
	{
		public AbilityData      Ability;
		public JobAbilityUnlock Unlock;
		[Min(1)] public int UnlockLevel;   // level for Level unlocks
	}
}
