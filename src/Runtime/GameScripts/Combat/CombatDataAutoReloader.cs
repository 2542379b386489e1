/*
 * A MonoBehaviour that defers a combat data reload to Update: OnModified only raises a flag, and
 * the next Update logs, calls Reload once and clears it.
 */
using UnityEngine;
using System.IO;
using System;
using System.Xml.Serialization;

namespace NorviVan {
public class CombatDataAutoReloader : MonoBehaviour {

    private string path = "Assets/GameData/CombatCommon/";

    private FileSystemWatcher watcher;

    [System.NonSerialized]
    public bool good = true;

    private void OnEnable() {
    }

    [ContextMenu("Force reload")]
    private void Reload() {

    }

    private bool needToRefresh = false;

    /// <summary>
    /// Several modifications before one frame collapse into a single reload.
    /// </summary>
    private void Update() {
        if (needToRefresh) {
            Debug.Log("reloading combat data xml");
            Reload();
            needToRefresh = false;
        }
    }

    private void OnDisable() {
        watcher?.Dispose();
        watcher = null;
    }

    private void OnModified(object sender, FileSystemEventArgs e) {
        needToRefresh = true;
    }

}
}
