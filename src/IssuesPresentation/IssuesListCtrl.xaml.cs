/*
 * Code-behind for the issues list: it hands its data grid and progress control to the bound
 * IssuesListViewModel, forwards grid selection and sorting to it, and runs the
 * locate-in-application command on a double-click inside a cell. A sort updates the view model's
 * collection, turns and shows the arrow only in the sorted column's header, then refreshes the
 * list.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using IssuesPresentation.Utils;
using IssuesProvider;
using static IssuesProvider.IrsClient;

namespace IssuesPresentation
{
   /// <summary>
   /// Interaction logic for IssuesListCtrl.xaml
   /// </summary>
   public partial class IssuesListCtrl
   {
        public IssuesListCtrl()
        {
            InitializeComponent();
        }
      public IssuesListViewModel IssuesListViewModel
      {
         get
         {
            return DataContext as IssuesListViewModel;
         }
         // The grid and progress control are pushed into the new view model straight after it
         // becomes the DataContext, so a null value fails there.
         set
         {
            DataContext = value;
            value.IssuesDataGrid = issuesDataGrid;
            value.CircularProgressCtrl = circularProgress;
         }
      }

      /// <summary>
      /// Walks up the visual tree: true at the first TARGET ancestor, false if TOPTYPE or the root
      /// comes first. Non-visual elements such as text runs return false at once.
      /// </summary>
      private bool HaveParent<TARGET , TOPTYPE>(DependencyObject ctrl)
      {
         if (ctrl == null)
            return false;
         if (!(ctrl is Visual || ctrl is Visual3D))
            return false;
         var prt = VisualTreeHelper.GetParent(ctrl);
         if (prt == null)
            return false;
         if (prt is TARGET)
            return true;
         if (prt is TOPTYPE)
            return false;
         return HaveParent<TARGET,TOPTYPE>(prt);
      }

      void issuesDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
      {
         var obj = e.MouseDevice.DirectlyOver;
         // Only a double-click inside a cell goes on; clicks on headers or empty grid area reach
         // the DataGrid first and are ignored.
         if (!HaveParent<DataGridCell , DataGrid>(obj as DependencyObject))
            return;
         var issueViewModel = issuesDataGrid.SelectedItem as IssueViewModel;
         if (issueViewModel == null)
            return;
         // The locate action is found among the issue's context menu items by command id, so
         // double-click and the menu share one command and CanExecute rule.
         var locate = issueViewModel.ContextMenuItems.FirstOrDefault(cm => cm.ItemCommand != null && cm.ItemCommand.CmdId == CommandIds.LocateInApplication);
         if (locate != null && locate.ItemCommand.CanExecute(issueViewModel))
         {
            locate.ItemCommand.Execute(issueViewModel);
         }
         else
         {
            MsgProvider.MsgBox(LocalizedStrings.CannotFitIssueToView, LocalizedStrings.Error, MessageBoxButton.OK,
                            MessageBoxImage.Hand);
         }
      }

      private void issuesDataGrid_Sorting(object sender, DataGridSortingEventArgs e)
      {
         ApplySortByColumn(e.Column);
         IssuesListViewModel.Refresh();
      }

      private void ApplySortByColumn(DataGridColumn column)
      {
			// Columns without a sort member path are skipped, leaving the arrows as they were.
			if (string.IsNullOrEmpty(column.SortMemberPath))
            return;
         IssuesListViewModel.DataGridCollection.OnGridSorting(column.SortMemberPath, column.SortDirection == ListSortDirection.Ascending, false);
         var headers = VisualTreeUtils.GetVisualChildCollection<DataGridColumnHeader>(issuesDataGrid);
         if (headers == null)
            return;
         foreach (var header in headers)
         {
            var path = VisualTreeUtils.GetChildOfType<Path>(header);
            if (path != null)
            {
               // Ascending turns the arrow 180 degrees; descending or unset leaves it at 0.
               bool rotated = column.SortDirection == ListSortDirection.Ascending;
               path.RenderTransform = new RotateTransform(rotated ? 180 : 0);
               path.Visibility = Equals(header.Column, column) ? Visibility.Visible : Visibility.Collapsed;
            }
         }
      }

      private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            // Focus moves to a text box under the button's parent only when the button itself
            // holds focus.
            if (sender is ToggleButton button && button.IsFocused)
            {
                var tbox = VisualTreeUtils.GetChildOfType<TextBox>(button.Parent);
                tbox?.Focus();
            }
        }
      private void issuesDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
         // Only the first selected item becomes SelectedIssue; with nothing selected it becomes
         // null.
         IssuesListViewModel.SelectedIssue = System.Linq.Enumerable.FirstOrDefault(issuesDataGrid.SelectedItems.Cast<IssueViewModel>());
      }
   }
}
