/*
 * Tracks which combat unit stands in which cell of a two-by-two grid on each side. It keeps a
 * cell-to-unit map, a unit-to-cell map and a per-side roster in step with each other. Units enter
 * through AddUnit and leave through RemoveUnit. The constructor subscribes to the runner's
 * unit-moved events so the maps follow position changes, and Unregister must be called to drop
 * that subscription. A unit's linear position index becomes a cell through PositionToColRow, and
 * the row, column and team queries only read the maps and rosters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace NorviVan
{
    public class CombatField
    {
        public const int ROWS = 2;
        public const int COLS = 2;
        public const int CELLS = ROWS * COLS;
        public const int TEAMS = 2; //hard code in some places to have 2 teams
        /// <summary>
        /// An instance property returning 1; GetOpposingSide maps it to 0 and maps the other valid
        /// side to it.
        /// </summary>
        public int ENEMY_SIDE => 1;

        /// <summary>
        /// One roster per side, indexed by side. The constructor fills it with TEAMS empty lists,
        /// so a side outside 0..TEAMS-1 must be rejected before indexing, as the team queries do
        /// through IsValidSide.
        /// </summary>
        List<List<CombatUnit>> teams = new List<List<CombatUnit>>(TEAMS);

        public CombatField(CombatRunner runner)
        {
            for(int i = 0; i < TEAMS; i++)
            {
                teams.Add(new List<CombatUnit>());
            }

            this.runner = runner;
            // Moved units are re-keyed by PositionChangedListener, which stays attached until
            // Unregister removes it.
            runner.events.AddListener<CombatRunner.UnitMovedEvent>(PositionChangedListener);
        }

        public void Unregister(){
            runner.events.RemoveListener<CombatRunner.UnitMovedEvent>(PositionChangedListener);
        }

        /// <summary>
        /// Registers a unit in the cell derived from its position index. It fails and changes
        /// nothing when the side or cell is out of range, or when the cell already holds a unit,
        /// because TryAdd only inserts a new key. A unit must be added at most once: adding it
        /// again at a different free cell reaches UnitToKey.Add with an existing key, which throws.
        /// </summary>
        public virtual bool AddUnit(CombatUnit unit)
        {
            var key = new GridPosition(unit.side, PositionToColRow(unit.position));
            if (IsValidGridPosition(key) && UnitInPosition.TryAdd(key, unit))
            {
                UnitToKey.Add(unit, key);
                teams[unit.side].Add(unit);
                return true; 
            }
            return false;
        }

        

        /// <summary>
        /// Drops a unit from all three structures and reports whether it was registered; an
        /// unregistered unit returns false with nothing changed.
        /// </summary>
        public virtual bool RemoveUnit(CombatUnit unit)
        {
            if (UnitToKey.TryGetValue(unit, out var key))
            {
                // The cell is cleared only if it still holds this unit. PositionChangedListener
                // can overwrite a cell with another unit while the displaced unit keeps its old
                // key in UnitToKey, and an unconditional removal would evict the newcomer.
                if (UnitInPosition.TryGetValue(key, out CombatUnit occupant) && occupant == unit)
                {
                    UnitInPosition.Remove(key);
                }
                UnitToKey.Remove(unit);
                teams[unit.side].Remove(unit);
                return true;
            }
            return false;
        }



        /// <summary>
        /// Key for one cell: the side plus a two-component grid coordinate. Equality and hashing
        /// use both parts, so the same coordinate on the two sides gives two distinct dictionary
        /// keys.
        /// </summary>
        public struct GridPosition : IEquatable<GridPosition>
        {
            public int Side {
                get;
                private set;
            }
            public Vector2Int Position
            {
                get;
                private set;
            }

            public GridPosition(int side, Vector2Int position)
            {
                Side = side;
                Position = position;
            }

            public GridPosition(int side, int x, int y)
            {
                Side = side;
                Position = new Vector2Int(x, y);
            }

            /// <summary>
            /// Builds the coordinate from a linear index through PositionToColRow; for example,
            /// side 0 with index 3 gives (1,1).
            /// </summary>
            public GridPosition(int side, int position)
            {
                Side = side;
                Position = PositionToColRow(position);
            }

            public override bool Equals(object obj)
            {
                if (obj is GridPosition)
                {
                    GridPosition check = (GridPosition)obj;
                    return Equals(check);
                }
                return false;
            }
            public bool Equals(GridPosition p)
            {
                return this.Side == p.Side &&
                       this.Position == p.Position;
            }

            public override int GetHashCode()
            {
                // Hashes the (Side, Position) tuple so that equal keys hash equally, as Dictionary
                // requires.
                return (Side, Position).GetHashCode();
            }

            public static bool operator ==(GridPosition lhs, GridPosition rhs) => lhs.Equals(rhs);
            public static bool operator !=(GridPosition lhs, GridPosition rhs) => !(lhs == rhs);

            /// <summary>
            /// Returns a copy offset by (x, y) on the same side, leaving this value unchanged; the
            /// result is not range-checked. For example, (0,1) offset by (1,-1) gives (1,0).
            /// </summary>
            public GridPosition ChangePosition(int x, int y)
            {
                GridPosition res = this;
                res.Position += new Vector2Int(x, y);
                return res;
            }
        }

        /// <summary>
        /// Cell-to-unit map; a cell missing from it is empty.
        /// </summary>
        Dictionary<GridPosition, CombatUnit> UnitInPosition = new Dictionary<GridPosition, CombatUnit>();
        /// <summary>
        /// Reverse map from each unit to the cell it was last registered at, used to find the old
        /// cell on removal or movement.
        /// </summary>
        Dictionary<CombatUnit, GridPosition> UnitToKey = new Dictionary<CombatUnit, GridPosition>();
        CombatRunner runner;

        /// <summary>
        /// A key is valid when its side is 0..TEAMS-1, Position.x is 0..ROWS-1 and Position.y is
        /// 0..COLS-1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IsValidGridPosition(GridPosition position)
        {
            if (!IsValidSide(position.Side))
            {
                return false;
            }
            if (!IsValidPosition(position.Position))
            {
                return false;
            }
            return true;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IsValidSide(int side)
        {
            if (side < 0 || side > TEAMS-1)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Position.x is checked against ROWS and Position.y against COLS; with both set to 2, each
        /// component must be 0 or 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IsValidPosition(Vector2Int position)
        {
            return IsValidRow(position.x) && IsValidColumn(position.y);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IsValidRow(int row)
        {
            if (row < 0 || row >= ROWS)
            {
                return false;
            }
            return true;

        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IsValidColumn(int column)
        {
            if (column < 0 || column >= COLS)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps a linear index to a cell with x = index / 2 and y = index % 2, so 0→(0,0), 1→(0,1),
        /// 2→(1,0) and 3→(1,1). A negative index falls back to (0,0), and an index of 4 or more
        /// gives an x of at least 2, which IsValidPosition rejects.
        /// </summary>
        public static Vector2Int PositionToColRow(int position)
        {
            if (position < 0)
            {
                return Vector2Int.zero;
            }
            int row = position % 2;
            int col = position / 2;
            return new Vector2Int(col, row);
        }
        /// <summary>
        /// Inverse of PositionToColRow, computed as y + x * 2; (1,0) gives 2 and (1,1) gives 3.
        /// </summary>
        public static int ColRowToPosition(Vector2Int pos)
        {
            return pos.y + pos.x * 2;
        }

        /// <summary>
        /// Re-keys a unit after it moves, taking the new cell from the unit's current position
        /// index.
        /// </summary>
        void PositionChangedListener(object sender, CombatRunner.UnitMovedEvent data)
        {
            var unitPosition = new GridPosition(data.unit.side, PositionToColRow(data.unit.position));
            if (UnitToKey.ContainsKey(data.unit))
            {
                //we insure to check that we are not removing the wrong unit
                if (UnitInPosition.TryGetValue(UnitToKey[data.unit], out CombatUnit occupant) && occupant == data.unit)
                {
                    UnitInPosition.Remove(UnitToKey[data.unit]);
                }
                // The new cell is written even if it holds another unit. That unit is overwritten
                // in this map but keeps its UnitToKey entry. Unlike AddUnit, this path makes no
                // range check on the new cell.
                if (UnitInPosition.ContainsKey(unitPosition))
                {
                    UnitInPosition[unitPosition] = data.unit;
                }
                else
                {
                    UnitInPosition.Add(unitPosition, data.unit);
                }

                UnitToKey[data.unit] = unitPosition;
            }
            else
            { //unit was not registered, is quite weird
                // Falls back to normal registration, which returns false without effect for an
                // invalid or occupied cell; that result is ignored here.
                AddUnit(data.unit);
            }
        }

        

        /// <summary>
        /// Builds the key directly, with no range check, and reports whether any unit is stored
        /// under it.
        /// </summary>
        public bool HaveUnitInGridPosition(int side, Vector2Int position)
        {
            var key = new GridPosition(side, position);
            return UnitInPosition.ContainsKey(key);
        }

        /// <summary>
        /// Returns the occupant of the cell, or null when the cell is empty.
        /// </summary>
        public CombatUnit GetUnitInGridPosition(int side, Vector2Int position)
        {
            var key = new GridPosition(side, position);

            if (UnitInPosition.TryGetValue(key, out CombatUnit unit))
            {
                return unit;
            }

            return null;
        }

        /// <summary>
        /// Derives the cell from the unit's current position index rather than from its UnitToKey
        /// entry, so it also answers for unregistered units.
        /// </summary>
        public GridPosition GetUnitsGridPosition(CombatUnit unit)
        {
            return new GridPosition(unit.side, PositionToColRow(unit.position));
        }

        /// <summary>
        /// Builds keys with Position.x set to the given row while y walks 0..COLS-1, and returns
        /// true at the first occupied cell.
        /// </summary>
        public bool HaveUnitsInRow(int side, int row)
        {
            if (!IsValidSide(side) || !IsValidRow(row))
            {
                return false;
            }
            for (int col = 0; col < COLS; col++)
            {
                var key = new GridPosition(side, row, col);
                if (UnitInPosition.ContainsKey(key))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Counts the occupied cells among the COLS cells whose Position.x equals row; an invalid
        /// side or row gives 0.
        /// </summary>
        public int UnitCountInRow(int side, int row)
        {
            if (!IsValidSide(side) || !IsValidRow(row))
            {
                return 0;
            }

            int res = 0;
            for (int col = 0; col < COLS; col++)
            {
                var key = new GridPosition(side, row, col);
                if (UnitInPosition.ContainsKey(key))
                {
                    res++;
                }
            }
            return res;
        }

        /// <summary>
        /// Returns a new list of occupants in increasing y order. For an invalid side or row it
        /// returns null rather than an empty list, so callers must check for null.
        /// </summary>
        public List<CombatUnit> GetUnitsInRow(int side, int row)
        {
            if (!IsValidSide(side) || !IsValidRow(row))
            {
                return null;
            }
            List<CombatUnit> units = new List<CombatUnit>();
            for (int col = 0; col < COLS; col++)
            {
                var key = new GridPosition(side, row, col);
                if (UnitInPosition.TryGetValue(key, out CombatUnit unit))
                {
                    units.Add(unit);
                }
            }
            return units;
        }
        /// <summary>
        /// Column variant: y is fixed to column while x walks 0..ROWS-1.
        /// </summary>
        public bool HaveUnitsInColumn(int side, int column)
        {
            if (!IsValidSide(side) || !IsValidColumn(column))
            {
                return false;
            }
            for (int row = 0; row < ROWS; row++)
            {
                var key = new GridPosition(side, row, column);
                if (UnitInPosition.ContainsKey(key))
                {
                    return true;
                }
            }
            return false;
        }
        public int UnitCountInColumn(int side, int column)
        {
            if (!IsValidSide(side) || !IsValidColumn(column))
            {
                return 0;
            }

            int res = 0;
            for (int row = 0; row < ROWS; row++)
            {
                var key = new GridPosition(side, row, column);
                if (UnitInPosition.ContainsKey(key))
                {
                    res++;
                }
            }
            return res;
        }
        /// <summary>
        /// Returns null on invalid input, as GetUnitsInRow does; occupants are listed in increasing
        /// x order.
        /// </summary>
        public List<CombatUnit> GetUnitsInColumn(int side, int column)
        {
            if (!IsValidSide(side) || !IsValidColumn(column))
            {
                return null;
            }
            List<CombatUnit> units = new List<CombatUnit>();
            for (int row = 0; row < ROWS; row++)
            {
                var key = new GridPosition(side, row, column);
                if (UnitInPosition.TryGetValue(key, out CombatUnit unit))
                {
                    units.Add(unit);
                }
            }
            return units;
        }

        /// <summary>
        /// Picks the row after the unit's Position.x, wrapping modulo ROWS, so with two rows 0
        /// becomes 1 and 1 becomes 0; the search stays on the unit's own side.
        /// </summary>
        public bool HaveUnitsInOtherRow(CombatUnit unit)
        {
            var pos = GetUnitsGridPosition(unit).Position;
            int row = (pos.x + 1) % ROWS;
            return HaveUnitsInRow(unit.side, row);
        }

        /// <summary>
        /// Same as HaveUnitsInOtherRow, but advances the unit's Position.y modulo COLS and checks
        /// that column.
        /// </summary>
        public bool HaveUnitsInOtherColumn(CombatUnit unit)
        {
            var pos = GetUnitsGridPosition(unit).Position;
            int column = (pos.y + 1) % COLS;
            return HaveUnitsInColumn(unit.side, column);
        }

        /// <summary>
        /// Reads the roster rather than the cell map, so every registered unit on the side counts.
        /// </summary>
        public bool HaveUnitsInTeam(int side)
        {
            if (!IsValidSide(side))
            {
                return false;
            }
            return teams[side].Count > 0;
        }

        public bool HaveUnitsInOpposingTeam(int side)
        {
            if (!IsValidSide(side))
            {
                return false;
            }
            side = GetOpposingSide(side); 
            return HaveUnitsInTeam(side);
        }

        /// <summary>
        /// Returns a copy in registration order, so callers can change the list without altering
        /// the roster.
        /// </summary>
        public List<CombatUnit> GetUnitsInTeam(int side)
        {
            if (!IsValidSide(side))
            {
                return null;
            }
            return new List<CombatUnit>(teams[side]);
        }
        
        public List<CombatUnit> GetUnitsInOpposingTeam(int side)
        {
            if (!IsValidSide(side))
            {
                return null;
            }
            side = GetOpposingSide(side);
            return GetUnitsInTeam(side);
        }

        /// <summary>
        /// With two teams, side 1 maps to 0 and side 0 maps to 1.
        /// </summary>
        public int GetOpposingSide(int side)
        {
            if (!IsValidSide(side))
            {
                return 0; //result will be wrong
            }
            return side == ENEMY_SIDE ? 0 : ENEMY_SIDE;
        }

        /// <summary>
        /// Checks the cell with the same x and with y advanced by one modulo ROWS; a unit at (1,0)
        /// checks (1,1). Returns null if that cell is empty.
        /// </summary>
        public CombatUnit GetOtherUnitInRow(CombatUnit unit)
        {
            GridPosition pos = GetUnitsGridPosition(unit);
            var p = pos.Position;
            int row = (p.y + 1) % ROWS;
            pos = new GridPosition(pos.Side, p.x, row);
            return GetUnitInGridPosition(pos.Side, pos.Position);
        }

        /// <summary>
        /// Checks the cell with x advanced by one modulo COLS and the same y; a unit at (1,0)
        /// checks (0,0).
        /// </summary>
        public CombatUnit GetOtherUnitInColumn(CombatUnit unit)
        {
            GridPosition pos = GetUnitsGridPosition(unit); 
            var p = pos.Position;
            int col = (p.x + 1) % COLS;
            pos = new GridPosition(pos.Side, col, p.y);
            return GetUnitInGridPosition(pos.Side, pos.Position);
        }

       

    }
}
