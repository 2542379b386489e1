/*
 * Keeps a fixed four-slot row of CharacterBars for each of the two sides in step with the combat
 * runner's units. Start takes the runner from the scene's UiCombatRunner, reuses bars already
 * under each side container, and instantiates prefab copies until there are four. Every frame the
 * slot table is cleared and refilled from runner.units by side and position, then each slot's unit
 * is pushed to the bar at the same index. Empty slots therefore get null and their bars hide.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorviVan.UI
{
	public class CharacterBarManager : MonoBehaviour
	{

		public RectTransform[] sideContainers;
		public GameObject barWithBoxPrefab;

		private CombatRunner runner;

		/// <summary>
		/// Arrays are indexed by side number, 0 or 1.
		/// </summary>
		private List<CombatUnit>[] units = new List<CombatUnit>[SIDES];
		private List<CharacterBar>[] CharacterBars = new List<CharacterBar>[SIDES];

		private const int SIDES = 2;
		private const int MaxTeamSize = 4;

		void Start()
		{
			var native = FindObjectOfType<UiCombatRunner>();
			runner = native.runner;
			SetUpSides();
		}

		void SetUpSides()
		{
			for (int i = 0; i < SIDES; i++)
			{
				SetUpLists(i);
				SetUpCharacterBars(i);
			}
		}

		void SetUpLists(int side)
		{
			units[side] = new List<CombatUnit>();
			// One null slot per team position 0..3, matching MaxTeamSize.
			for (int i = 0; i < 4; i++)
			{
				units[side].Add(null);
			}
			CharacterBars[side] = new List<CharacterBar>();
		}

		void SetUpCharacterBars(int side)
		{
			var container = sideContainers[side];
			var list = GatherCharacterBars(container);
			CreateCharacterBarsForMaxTeamSize(container, list);
			foreach (var b in list)
			{
				// Every bar starts with no unit; each bar's first Update then hides its content.
				b.unit = null;
			}
			CharacterBars[side] = list;
		}

		List<CharacterBar> GatherCharacterBars(RectTransform container)
		{
			return container.GetDirectChildrenComponents<CharacterBar>();
		}

		void CreateCharacterBarsForMaxTeamSize(RectTransform container, List<CharacterBar> list)
		{
			// If a container already has four or more bars, none are added, and only the first
			// four are driven by the refresh.
			var missing = MaxTeamSize - list.Count;
			if (missing <= 0)
				return;
			for (int i = 0; i < missing; i++)
			{
				var go = Instantiate(barWithBoxPrefab, container);
				list.Add(go.GetComponent<CharacterBar>());
			}
		}

		void Update()
		{
			FullRefresh();
		}

		void FullRefresh()
		{
			RefreshSides();
		}

		void RefreshSides()
		{
			for (int side = 0; side < SIDES; side++)
			{
				RefreshUnitList(side);
				RefreshDrawersFromUnits(side);
			}
		}

		void RefreshUnitList(int side)
		{
			for (int i = 0; i < units[side].Count; i++)
			{
				units[side][i] = null;
			}

			foreach (var unit in runner.units)
			{
				if (unit.side != side)
					continue;
				// Units outside positions 0..3 get no bar. If two units share a side and position,
				// the later one in runner.units wins.
				if (unit.position < 0 || unit.position > 3)
					continue;
				units[side][unit.position] = unit;
			}
		}

		void RefreshDrawersFromUnits(int side)
		{
			for (int i = 0; i < units[side].Count; i++)
			{
				// Relies on each bar list having at least as many entries as there are slots.
				CharacterBars[side][i].unit = units[side][i];
			}
		}
	}

}
