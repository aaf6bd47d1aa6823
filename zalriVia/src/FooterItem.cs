using System;

using System.Drawing;

// Hover item in the side footer: label + icon id + help text; `On` is the item's lit
// state; `Rect` is set at layout time for hit-testing.
class FooterItem {
  public string Label, IconId, Tip;
  /// <summary>
  /// Set during layout and used for hit-testing.
  /// </summary>
  public Rectangle Rect;
  public bool On;
  public Action Click;

  public FooterItem(string label, string iconId, string tip) {
    this.Label = label; this.IconId = iconId; this.Tip = tip;
  }
}
