namespace NorviVan
{
    /// <summary>
    /// Marker event for a unit spawn. It carries nothing beyond the UnitEvent base.
    /// </summary>
    public class CombatUnitSpawnEvent : UnitEvent
    {

    }

    public class OnUnitSpawn : UnitEventBinder<CombatUnitSpawnEvent>
    {

    }
}
