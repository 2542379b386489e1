/*
 * Message naming a status effect; a StatusEffectIcon showing that effect plays a punch-scale
 * animation when the message is sent.
 */
namespace NorviVan
{
    public class StatusEffectBlinkMessage
    {
        public StatusEffect effect;
    }
}
