/*
 * A project asset that holds per-role visuals and the colours used to draw health. GetRoleVisuals
 * casts the role enum to an integer and uses that as the index into the roles array.
 */
using NorviVan;
using UnityEngine;
using UnityEngine.Localization;

namespace NorviVan
{
[CreateAssetMenu(fileName = "CharacterUIInfo", menuName = "NorviVan/CharacterUIInfo", order = 0)]
public class CharacterUIInfo : ScriptableObject
{
    [System.Serializable]
    public class RoleVisuals
    {
        public Sprite sprite;
        public Color color;
        public LocalizedString name, description;
    }
    public RoleVisuals[] roles;

    public Gradient healthGradient;
    public Color healthDamageColor;
    public Color healthHealColor;

    public RoleVisuals GetRoleVisuals(Archetype role)
    {
        int i = (int)role;
        // A role outside the array returns null instead of throwing. For example, value 5 with
        // four entries gives null, so callers must handle a missing entry.
        if (i >= 0 && i < roles.Length)
        {
            return roles[i];
        }
        return null;
    }
}
}
