// Stand-in for VSTO's Microsoft.Office.Tools (CustomTaskPane, CustomTaskPaneCollection): a plain
// collection of panes; with no Office host nothing is drawn.
using System.Collections.ObjectModel;
using System.Windows.Forms;

namespace Microsoft.Office.Tools
{
    public class CustomTaskPane
    {
        public bool Visible { get; set; }
        public int Width { get; set; }
    }

    public class CustomTaskPaneCollection : Collection<CustomTaskPane>
    {
        /// <summary>
        /// Adds a new, hidden pane for the control in the given window and returns it.
        /// </summary>
        public CustomTaskPane Add(UserControl control, string title, object window)
        {
            CustomTaskPane pane = new CustomTaskPane();
            Add(pane);
            return pane;
        }
    }
}
