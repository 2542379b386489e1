/*
 * Holds one game-over result value in a small class with no behaviour.
 */
using NorviVan;
using UnityEngine;

namespace NorviVan
{
class RunFinishedEvent
{
    public NorviVan.UI.JournalScroller.GameOverResult result;
}
}
