/*
 * Animates a GridLength between its From and To values, optionally through an easing function, and
 * always produces a pixel length.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace CakeHookInstaller
{
    /// <summary>Animates a pixel GridLength (a column width) from From to To, with an optional easing.</summary>
    public class GridLengthAnimation : AnimationTimeline
    {
        public static readonly DependencyProperty FromProperty =
            DependencyProperty.Register(nameof(From), typeof(GridLength), typeof(GridLengthAnimation));
        public static readonly DependencyProperty ToProperty =
            DependencyProperty.Register(nameof(To), typeof(GridLength), typeof(GridLengthAnimation));
        public static readonly DependencyProperty EasingFunctionProperty =
            DependencyProperty.Register(nameof(EasingFunction), typeof(IEasingFunction), typeof(GridLengthAnimation));

        public GridLength From
        {
            get => (GridLength)GetValue(FromProperty);
            set => SetValue(FromProperty, value);
        }

        public GridLength To
        {
            get => (GridLength)GetValue(ToProperty);
            set => SetValue(ToProperty, value);
        }

        public IEasingFunction? EasingFunction
        {
            get => (IEasingFunction?)GetValue(EasingFunctionProperty);
            set => SetValue(EasingFunctionProperty, value);
        }

        /// <summary>
        /// This tells WPF the timeline can drive GridLength properties such as a column width.
        /// </summary>
        public override Type TargetPropertyType => typeof(GridLength);

        /// <summary>
        /// Freezable copies and clones are made through this new instance.
        /// </summary>
        protected override Freezable CreateInstanceCore() => new GridLengthAnimation();

        public override object GetCurrentValue(object defaultOriginValue, object defaultDestinationValue, AnimationClock animationClock)
        {
            // If the clock has no progress value, it counts as 0, so the result is From.
            double progress = animationClock.CurrentProgress ?? 0;
            if (EasingFunction != null) progress = EasingFunction.Ease(progress);
            // The default origin and destination values are ignored, so From and To must both be
            // set. For example, From 100, To 300 and progress 0.25 give 100 + 200 × 0.25 = 150
            // pixels. The unit is Pixel even when From or To were set as Star or Auto.
            return new GridLength(From.Value + (To.Value - From.Value) * progress, GridUnitType.Pixel);
        }
    }
}
