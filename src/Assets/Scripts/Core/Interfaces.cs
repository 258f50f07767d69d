/*
 * Contracts for a unit's grid coordinate and a state's enter, tick and exit lifecycle.
 */
using UnityEngine;

namespace Phalanx.Core
{
	public interface IUnit
	{
		Vector2Int GridCoord { get; }
	}

	public interface IGameState
	{
		void Enter();
		void Exit();
		void Tick(float deltaTime);
	}
}
