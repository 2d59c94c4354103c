using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace IssuesPresentation.Controls
{
    /// <summary>
    /// Interaction logic for CircularProgress.xaml
    /// </summary>
    public partial class CircularProgress
    {
        public CircularProgress()
        {
            InitializeComponent();
            var turn = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1)));
            Storyboard.SetTarget(turn, ring);
            Storyboard.SetTargetProperty(turn, new PropertyPath("RenderTransform.Angle"));
            Spinner = new Storyboard { RepeatBehavior = new RepeatBehavior(0) };
            Spinner.Children.Add(turn);
            // the storyboard stays unfrozen: a new RepeatBehavior restarts it
            Spinner.Changed += (sender, args) => Spinner.Begin(this, true);
        }

        /// <summary>
        /// The spinning storyboard; it runs as often as its RepeatBehavior says
        /// </summary>
        public Storyboard Spinner { get; }
    }
}
