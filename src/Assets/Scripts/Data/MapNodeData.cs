/*
 * Enumerates objective kinds: three members prefixed Win and one prefixed Lose.
 */
using UnityEngine;
using Phalanx.Core;
using Phalanx.Combat;
using Phalanx.Dialogue;
using Phalanx.Grid;

namespace Phalanx.Data
{
	public enum ObjectiveKind
	{
		WinRoutAll,
		WinReachZone,
		WinSurviveTurns,
		LoseIfUnitDies,
	}

}
