/*
 * Declares an empty component with no fields or behaviour.
 */
using NorviVan;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan
{
public class EventBackground : MonoBehaviour
{
}
}
