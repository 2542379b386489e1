/*
 * Unity components for a map editor. EditorEdge ties a path description to its two waypoint
 * objects and logs on hover. EditorWaypoint holds a map point and tints its Image red while
 * selected, otherwise in its marking color.
 */
using TMPro;
using NorviVan;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine;
using NorviVan.Conversations;

namespace NorviVan {
public class EditorEdge : MonoBehaviour, IPointerEnterHandler
{
	public XmlMapPathDesc edge;
	public EditorWaypoint from ;
	public EditorWaypoint to;

	public void OnPointerEnter(PointerEventData eventData) {
		Debug.Log("hover edge edge");
	}
}

public class EditorWaypoint : MonoBehaviour {

	public XmlMapPointDesc point;
	private Color _markingColor = Color.white;

	public Color MarkingColor {
		get => _markingColor;
		set {
			_markingColor = value;
			RefreshColor();
		}
	}

	public Image image;

	bool selected = false;

	public bool Selected {
		get => selected;
		set {
			selected = value;
			RefreshColor();
		}
	}

	/// <summary>
	/// Selection takes precedence over the marking color. The image has to be assigned before
	/// either property is set.
	/// </summary>
	void RefreshColor() {
		if (selected) {
			image.color = Color.red;
		} else {
			image.color = _markingColor;
		}
	}

	public virtual void SetPoint(XmlMapPointDesc _point) {
		point = _point;
	}

	public virtual XmlMapPointDesc GetPoint()=>point;
}

}
