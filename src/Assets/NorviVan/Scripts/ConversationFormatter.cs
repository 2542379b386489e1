/*
 * Returns the localized text of the log message. The conversation is first added to an evaluation
 * context under "conv".
 */
using NorviVan;
using static NorviVan.Expression;
using static NorviVan.ConversationEngine;

public static class ConversationFormatter
{
    public const string CONVERSATION_TOPIC_PREFIX = "conversation_topics";

    public static string JournalOutput(TriggeredConversationEvent conversation, LocalizedMessage log)
    {
        CombatData combatData = GameData.instance.combatData;

        EvalContext ctx = new EvalContext();
        ctx.Add("conv", conversation);

        return
            log.GetLocalizedString();
    }
}
