// Stand-in for the libraries and library namespaces that src/ only names in a `using` and uses nothing of: MEC, MyBox, NaughtyAttributes, Crosstales, UnityEditor and parts of Unity, DOTween, Rewired and Localization. Each holds one empty marker so that the namespace exists.
namespace MEC { internal static class Marker { } }
namespace MyBox { internal static class Marker { } }
namespace NaughtyAttributes { internal static class Marker { } }
namespace Crosstales { internal static class Marker { } }
namespace UnityEditor { internal static class Marker { } }
namespace UnityEngine.Networking { internal static class Marker { } }
namespace UnityEngine.Rendering { internal static class Marker { } }
namespace UnityEngine.Diagnostics { internal static class Marker { } }
namespace UnityEngine.Animations { internal static class Marker { } }
namespace UnityEngine.TextCore.Text { internal static class Marker { } }
namespace UnityEngine.Localization.SmartFormat.Utilities { internal static class Marker { } }
namespace UnityEngine.Localization.Components { internal static class Marker { } }
namespace DG.Tweening.Core { internal static class Marker { } }
namespace DG.Tweening.Plugins.Core.PathCore { internal static class Marker { } }
namespace Rewired.Utils.Platforms.Windows { internal static class Marker { } }
namespace Febucci.UI.Core { internal static class Marker { } }
