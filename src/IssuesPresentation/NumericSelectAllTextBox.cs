/*
 * Text box that selects all its content when it gains keyboard focus or when the left mouse button
 * is released, and refuses typed input that does not parse as an unsigned integer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace IssuesPresentation
{
    public class NumericSelectAllTextBox : TextBox
    {
        /// <summary>
        /// select All
        /// </summary>
        /// <param name="e"></param>
        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            SelectAll(e);
        }

        /// <summary>
        /// select All
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonUp(e);
            SelectAll(e);
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            // Marking the event handled stops the text from being inserted; each piece of input is
            // checked alone, so a typed '-' or '.' is refused.
            if (!uint.TryParse(e.Text, out _))
                e.Handled = true;
            base.OnPreviewTextInput(e);
        }

        private static void SelectAll(RoutedEventArgs e)
        {
            var obj = e.OriginalSource as TextBox;
            obj?.SelectAll();
        }
    }
}
