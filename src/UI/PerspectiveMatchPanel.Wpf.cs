namespace RhinoPerspectiveMatch.UI
{
  public partial class PerspectiveMatchPanel
  {
    /// <summary>
    /// Walks the WPF visual tree depth-first and returns the first child of type T.
    /// </summary>
    private static T FindVisualChild<T>(System.Windows.DependencyObject parent) where T : System.Windows.DependencyObject
    {
      int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
      for (int i = 0; i < count; i++)
      {
        var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
        // A direct child of type T is returned before any of its own descendants are searched, and
        // an earlier child's subtree before later siblings. Returns null when none is found.
        if (child is T found) return found;
        var nested = child != null ? FindVisualChild<T>(child) : null;
        if (nested != null) return nested;
      }
      return null;
    }
  }
}
