/*
 * Saves and restores a window's position, size and state in a string user setting whose property
 * name is passed in, reading and writing it by reflection on Settings.Default. The constructor
 * chooses when this happens: on every show and hide of the window, or on Loaded and on Closing.
 * The stored text has the form "100;50;800;600;Normal" for Left, Top, width, height and
 * WindowState.
 */
using System;
using System.Globalization;
using System.Windows;
using IssuesProvider;
using static IssuesProvider.IrsClient;
using IssuesPresentation.Properties;

namespace IssuesPresentation.Utils
{
    /// <summary>
    /// Holder window positions and maintain them.
    /// PropName is property name in IssuesPresentaion.Properties.Settings.Default. type should be string.
    /// The property maintain Left;Top;Width;Height;WindowState
    /// </summary>
    public class WindowLocationHolder
    {
        private readonly string _locationStorage;
        private readonly Window _wnd;
        private const char Delimiter = ';';
        /// <summary>
        /// True only in Loaded/Closing mode; a restored size then also turns SizeToContent off, so
        /// the window keeps the stored width and height instead of sizing to its content.
        /// </summary>
        private readonly bool _resetSizeToContent;
        public WindowLocationHolder(Window wnd, string location, bool handleVisibilityChange = false) {
            _locationStorage = location;
            _wnd = wnd;
            if (handleVisibilityChange) {
                wnd.IsVisibleChanged += Wnd_IsVisibleChanged;
            }
            else
            {
                _resetSizeToContent = true;
                
                wnd.Loaded += (s, e) =>
                              {
                                  LoadPosition();
                              };

                wnd.Closing += (s, e) =>
                               {
                                   SavePosition();
                               };
            }
        }

        void Wnd_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue) {
                LoadPosition();
            }
            else {
                SavePosition();
            }
        }

        private void SavePosition()
        {
           // A setting name that does not exist on Settings makes both saving and loading do
           // nothing.
           var pInf = Settings.Default.GetType().GetProperty(_locationStorage);

            if (pInf == null) {
                return;
            }

            // Numbers use the invariant culture so the text parses the same under any user
            // culture; ActualWidth and ActualHeight record the rendered size, and Save persists
            // the settings on every call.
            var pVal = _wnd.Left.ToString(CultureInfo.InvariantCulture) + Delimiter +
                       _wnd.Top.ToString(CultureInfo.InvariantCulture) + Delimiter +
                       _wnd.ActualWidth.ToString(CultureInfo.InvariantCulture) + Delimiter +
                       _wnd.ActualHeight.ToString(CultureInfo.InvariantCulture) + Delimiter +
                       _wnd.WindowState;
            pInf.SetValue(Settings.Default, pVal);
            Settings.Default.Save();
           
        }

        private void LoadPosition()
        {
            var pInf = Settings.Default.GetType().GetProperty(_locationStorage);

            if (pInf == null)
            {
                return;
            }
            var cVal = pInf.GetValue(Settings.Default) as string;

            if (cVal == null)
            {
                return;
            }

            var values = cVal.Split(Delimiter);

            // Text with fewer than five parts, such as an unset value, leaves the window as it is.
            if (values.Length < 5)
            {
                return;
            }

            // Fields are set in order, so a parse failure leaves the earlier ones applied; the
            // error is logged and not rethrown.
            try
            {
                _wnd.Left = double.Parse(values[0], CultureInfo.InvariantCulture);
                _wnd.Top = double.Parse(values[1], CultureInfo.InvariantCulture);
                _wnd.Width = double.Parse(values[2], CultureInfo.InvariantCulture);
                _wnd.Height = double.Parse(values[3], CultureInfo.InvariantCulture);
                _wnd.WindowState = (WindowState)Enum.Parse(typeof(WindowState), values[4]);

                if (_resetSizeToContent)
                {
                    _wnd.SizeToContent = SizeToContent.Manual;
                }
            }
            catch (Exception ex)
            {
                MsgProvider.LogMessage("", LogSeverity.Error, false, ex);
            }
        }
    }
}
