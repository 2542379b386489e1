namespace NorviVan
{
    /// <summary>
    /// change holds the stat change reported for statName.
    /// </summary>
    public class UnitStatChangedEvent : UnitEvent
    {
        public string statName;
        public int change;
    }

    public class OnUnitStatChanged : UnitEventBinder<UnitStatChangedEvent>
    {

    }

}
