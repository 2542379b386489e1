/*
 * Dying and died payloads share a base that stores the unit; OnUnitDied binds through
 * CommonEventCallbackBinder, while OnUnitDying binds through UnitEventBinder.
 */
namespace NorviVan
{
    public class UnitDeathEventBase : UnitEvent
    {
        public UnitDeathEventBase(CombatUnit unit)
        {
            this.unit = unit;
        }
    }
    public class UnitDyingEvent : UnitDeathEventBase
    {
        public UnitDyingEvent(CombatUnit unit) : base(unit)
        {
        }
    }

    public class UnitDiedEvent : UnitDeathEventBase
    {
        public UnitDiedEvent(CombatUnit unit) : base(unit)
        {
        }
    }

    public class OnUnitDied : CommonEventCallbackBinder<UnitDiedEvent>
    {

    }

    public class OnUnitDying : UnitEventBinder<UnitDyingEvent>
    {

    }
}
