/*
 * XML data for groups of memorabilia texts: each entry is a text element whose id and header are
 * attributes and whose body is the memo text.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using NorviVan.UI;
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan.Memorabilia {
  [Serializable]
  public class MemorabiliaGroup : PluginObjectDefault {
    public string name;
    [XmlArrayItem("text")]
    public Memorabilia[] memorabilia;
    [XmlAttribute, DefaultValue(false)]
    public bool hidden;
  }

  [Serializable]
  public class Memorabilia {
    [XmlAttribute]
    public int id;
    [XmlAttribute]
    public string header = "";
    [XmlText]
    public string memoText;
  }
}
