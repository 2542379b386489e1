/*
 * A selection group that supplies the Selectable to use as its target.
 */
using UnityEngine.UI;

namespace NorviVan.UI {
    public interface ISelectionGroup {
        Selectable GetGroupTarget();
    }
}
