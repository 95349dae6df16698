/*
 * Adds click-to-sort to a ListView whose view is a GridView and draws a small triangle on the
 * header of the sorted column. The constructor hooks the Click event of each column header. The
 * handler reads the property name from the header's Tag, replaces the list's sort description and
 * moves a SortAdorner to the clicked header. Only one column is sorted at a time, and the expander
 * keeps the current column and adorner between clicks.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using System.Windows.Documents;
using System.ComponentModel;

namespace Misaria.Norterel.Standalone.Common.View
{
    public class ListViewSortExpander
    {
        private ListView targetListView;

        /// <summary>
        /// Both stay null until the first click; after that they always refer to the same header.
        /// </summary>
        private GridViewColumnHeader listViewSortCol = null;

        private SortAdorner listViewSortAdorner = null;


        public ListViewSortExpander(ListView target)
        {
            targetListView = target;

            var gv = targetListView.View as GridView;
            if (gv == null)
            {
                throw new InvalidOperationException($"{nameof(target)}'s view is null or not {nameof(GridView)}.");
            }
            // Only columns whose Header is a GridViewColumnHeader object get a handler; a header
            // given as plain text or other content stays unsortable.
            foreach (GridViewColumn i in gv.Columns)
            {
                if (i == null)
                {
                    continue;
                }
                if (!(i.Header is GridViewColumnHeader header))
                {
                    continue;
                }
                header.Click += new RoutedEventHandler(ListViewHeader_Click);
            }
        }

        private void ListViewHeader_Click(object sender, RoutedEventArgs e)
        {
           
             if (!(sender is GridViewColumnHeader column))
             {
                 return;
             }
           
            // The header's Tag holds the property path used for sorting.
            string sortBy = column.Tag?.ToString();

            // discard previous sort result
            if (listViewSortCol != null)
            {
                // The old arrow and sort are removed first, so at most one column shows an arrow
                // and sorts the list.
                AdornerLayer.GetAdornerLayer(listViewSortCol).Remove(listViewSortAdorner);
                targetListView.Items.SortDescriptions.Clear();
            }

            // get sort order
            ListSortDirection newDir = ListSortDirection.Ascending;
            // Clicking the same column flips the direction only when it was ascending, and a new
            // column always starts ascending, so repeated clicks on one column go ascending,
            // descending, ascending.
            if (listViewSortCol == column && listViewSortAdorner.Direction == newDir)
                newDir = ListSortDirection.Descending;

            listViewSortCol = column;
            listViewSortAdorner = new SortAdorner(listViewSortCol, newDir);
            AdornerLayer.GetAdornerLayer(listViewSortCol).Add(listViewSortAdorner);
            // The sort applies to the ListView's item collection.
            targetListView.Items.SortDescriptions.Add(new SortDescription(sortBy, newDir));
        }
    }

    public class SortAdorner : Adorner
    {
        /// <summary>
        /// A triangle 7 units wide and 4 high with its apex at the top, pointing up for ascending;
        /// descGeometry points down.
        /// </summary>
        private static Geometry ascGeometry =
                Geometry.Parse("M 0 4 L 3.5 0 L 7 4 Z");

        private static Geometry descGeometry =
                Geometry.Parse("M 0 0 L 3.5 4 L 7 0 Z");

        public ListSortDirection Direction { get; private set; }

        public SortAdorner(UIElement element, ListSortDirection dir)
                : base(element)
        {
            this.Direction = dir;
        }

        protected override void OnRender(DrawingContext dctx)
        {
            base.OnRender(dctx);

            // Headers narrower than 20 units get no arrow.
            if (AdornedElement.RenderSize.Width < 20)
                return;

            // Places the arrow 15 units in from the right edge and centres its height; a 100 by 25
            // header puts its top-left at (85, 10).
            TranslateTransform transform = new TranslateTransform
                    (
                            AdornedElement.RenderSize.Width - 15,
                            (AdornedElement.RenderSize.Height - 5) / 2
                    );
            dctx.PushTransform(transform);

            Geometry geometry = ascGeometry;
            if (this.Direction == ListSortDirection.Descending)
                geometry = descGeometry;
            dctx.DrawGeometry(Brushes.Black, null, geometry);

            // Pops the transform pushed above.
            dctx.Pop();
        }
    }
}
