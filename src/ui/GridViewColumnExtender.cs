/*
 * Defines an attached string property, ColumnId, that lets any dependency object, such as a grid
 * view column, carry an identifier.
 */
using System.Windows;

namespace com.gallavik.csbox.ui
{
    //See: http://stackoverflow.com/a/25524123
    // ================================================================================
    class GridViewColumnExtender
    // ================================================================================
    {
        /// <summary>
        /// Registered with a null default, so GetColumnId returns null for any object whose id was
        /// never set.
        /// </summary>
        public static readonly DependencyProperty ColumnIdProperty =
            DependencyProperty.RegisterAttached("ColumnId", typeof(string), 
                typeof(GridViewColumnExtender), new UIPropertyMetadata(null));

        public static string GetColumnId(DependencyObject obj)
        {
            return (string)obj.GetValue(ColumnIdProperty);
        }

        public static void SetColumnId(DependencyObject obj, string value)
        {
            obj.SetValue(ColumnIdProperty, value);
        }
    }
}
