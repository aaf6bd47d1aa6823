// Stand-in for System.Windows.Automation (UIAutomationClient/UIAutomationTypes): only the members the
// toolbar's footer uses. No other program's controls can be read here, so it finds no elements.
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Windows.Automation
{
  public enum TreeScope { Element = 1, Children = 2, Descendants = 4, Subtree = 7, Parent = 8, Ancestors = 16 }

  public sealed class AutomationProperty
  {
    internal AutomationProperty(string name) { ProgrammaticName = name; }
    public string ProgrammaticName { get; private set; }
  }

  public sealed class ControlType
  {
    private ControlType(string name) { ProgrammaticName = name; }
    public string ProgrammaticName { get; private set; }
    public static readonly ControlType Button = new ControlType("ControlType.Button");
  }

  public abstract class Condition { }

  public class PropertyCondition : Condition
  {
    public PropertyCondition(AutomationProperty property, object value) { Property = property; Value = value; }
    public AutomationProperty Property { get; private set; }
    public object Value { get; private set; }
  }

  public class AndCondition : Condition
  {
    private readonly Condition[] conditions;
    public AndCondition(params Condition[] conditions) { this.conditions = conditions; }
    public Condition[] GetConditions() { return (Condition[])conditions.Clone(); }
  }

  public sealed class AutomationElementCollection : IEnumerable
  {
    private readonly List<AutomationElement> items = new List<AutomationElement>();
    public int Count { get { return items.Count; } }
    public AutomationElement this[int i] { get { return items[i]; } }
    public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
  }

  public sealed class AutomationElement
  {
    public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty("AutomationElementIdentifiers.ControlTypeProperty");
    public static readonly AutomationProperty NameProperty = new AutomationProperty("AutomationElementIdentifiers.NameProperty");

    public struct AutomationElementInformation
    {
      /// <summary>
      /// Every element reports Rect.Empty and an empty name here, whereas the real Current reads
      /// the element's live bounds and Name.
      /// </summary>
      public Rect BoundingRectangle { get { return Rect.Empty; } }
      public string Name { get { return ""; } }
    }

    private AutomationElement() { }
    public AutomationElementInformation Current { get { return new AutomationElementInformation(); } }

    /// <summary>The element for a window; its tree is empty here.</summary>
    public static AutomationElement FromHandle(IntPtr hwnd)
    {
      if (hwnd == IntPtr.Zero) throw new ArgumentException("hwnd");
      return new AutomationElement();
    }

    public AutomationElementCollection FindAll(TreeScope scope, Condition condition) { return new AutomationElementCollection(); }
    public AutomationElement FindFirst(TreeScope scope, Condition condition) { return null; }
  }

  public sealed class TreeWalker
  {
    public static readonly TreeWalker ControlViewWalker = new TreeWalker();
    /// <summary>
    /// This always returns null, unlike the real walker, which returns the previous sibling in the
    /// control view when there is one.
    /// </summary>
    public AutomationElement GetPreviousSibling(AutomationElement element) { return null; }
  }
}
