/*
 * Serializable level records: a unit template placed at a grid coordinate, and a tile's height,
 * blocking flag, content and ground type.
 */
using System;
using UnityEngine;
using Phalanx.Grid;
using Phalanx.Units;

namespace Phalanx.Data
{
	[Serializable]
	public struct UnitSpawn
	{
		public UnitTemplateSO Template;
		public Vector2Int     Coord;
	}

	[Serializable]
	public struct LevelTile
	{
		public int        Height;
		public bool       Blocked;
		public TileContentSO Content;
		public GroundType Ground;
	}

}
