/*
 * Static helpers for small WPF animations. Most build a DoubleAnimation through Tween, which
 * defaults to a cubic ease-out, and start it with BeginAnimation, which replaces any animation
 * already running on that property. Move instead calls a setter once per rendered frame and keeps
 * one handler per element in a static dictionary, so a new Move on an element stops the old one.
 * Scale returns a Task that can be awaited until the transition ends, and the settings window uses
 * it to close after its fade-out.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Solsavik.Ui;

/// <summary>Pequenas animações reutilizáveis.</summary>
public static class Anim
{
    public static readonly IEasingFunction EaseOut = new CubicEase { EasingMode = EasingMode.EaseOut };
    public static readonly IEasingFunction EaseIn = new CubicEase { EasingMode = EasingMode.EaseIn };

    /// <summary>
    /// The start value is fixed when the animation is built, so callers pass the current value when
    /// the change should continue from where it stands.
    /// </summary>
    static DoubleAnimation Tween(double from, double to, int ms, IEasingFunction? ease = null) =>
        new(from, to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease ?? EaseOut };

    /// <summary>Sobe e aparece. dy = quantos pixels começa abaixo.</summary>
    public static void Enter(FrameworkElement el, double dy = 10, int ms = 280)
    {
        // Replaces the element's RenderTransform, so any transform it had before is lost.
        var t = new TranslateTransform(0, dy);
        el.RenderTransform = t;
        el.BeginAnimation(UIElement.OpacityProperty, Tween(0, 1, ms));
        t.BeginAnimation(TranslateTransform.YProperty, Tween(dy, 0, ms));
    }

    public static void Fade(UIElement el, double to, int ms = 180, Action? done = null)
    {
        // Starts from the current opacity, so cutting into a running fade continues without a
        // jump.
        var a = Tween(el.Opacity, to, ms);
        if (done != null) a.Completed += (_, _) => done();
        el.BeginAnimation(UIElement.OpacityProperty, a);
    }

    /// <summary>Como Fade, mas devolve o relógio: Completed pode ser assinado depois do início.</summary>
    public static AnimationClock FadeTo(UIElement el, double to, int ms)
    {
        // Uses a clock instead of BeginAnimation so the caller can attach Completed after the
        // animation has started.
        var clock = Tween(el.Opacity, to, ms).CreateClock();
        el.ApplyAnimationClock(UIElement.OpacityProperty, clock);
        return clock;
    }

    /// <summary>
    /// Holds the running Rendering handler for each element; the entry is removed when the move
    /// ends or is replaced.
    /// </summary>
    static readonly Dictionary<FrameworkElement, EventHandler> Moves = new();

    /// <summary>Leva um valor qualquer (ex.: Width) de from a to, quadro a quadro, chamando set.
    /// Um novo Move no mesmo elemento cancela o anterior.</summary>
    public static void Move<T>(T el, int ms, Action<T, double> set, double from, double to) where T : FrameworkElement
    {
        // Unhooks the old handler before starting, so two moves never write to the same element
        // together.
        if (Moves.Remove(el, out var old)) CompositionTarget.Rendering -= old;
        // An unset Width is NaN; the tween then starts from 0.
        if (double.IsNaN(from)) from = 0;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Declared first so the lambda can refer to itself when it unhooks.
        EventHandler? tick = null;
        tick = (_, _) =>
        {
            // Progress is capped at 1. For example, with ms 200, 50 ms in gives p 0.25, which
            // eases to 1 − 0.75³ ≈ 0.578, so a move from 0 to 100 is at about 57.8.
            double p = Math.Min(sw.Elapsed.TotalMilliseconds / ms, 1);
            set(el, from + (to - from) * EaseOut.Ease(p));
            // The last frame always applies the full value before the handler unhooks itself.
            if (p < 1) return;
            CompositionTarget.Rendering -= tick;
            Moves.Remove(el);
        };
        Moves[el] = tick;
        CompositionTarget.Rendering += tick;
    }

    /// <summary>Anima opacidade e escala juntas; a Task termina quando a opacidade chega ao fim.</summary>
    public static Task Scale(UIElement el, ScaleTransform st, double fromO, double toO, double fromS, double toS,
        int ms, bool easeIn = false)
    {
        var tcs = new TaskCompletionSource();
        var ease = easeIn ? EaseIn : EaseOut;

        var op = Tween(fromO, toO, ms, ease);
        // Only the opacity animation completes the Task; the scale animations have the same length
        // and ease.
        op.Completed += (_, _) => tcs.TrySetResult();
        el.BeginAnimation(UIElement.OpacityProperty, op);
        st.BeginAnimation(ScaleTransform.ScaleXProperty, Tween(fromS, toS, ms, ease));
        st.BeginAnimation(ScaleTransform.ScaleYProperty, Tween(fromS, toS, ms, ease));
        return tcs.Task;
    }

    /// <summary>Pisca devagar (indicador ao vivo).</summary>
    public static void Pulse(UIElement el, double min = 0.3, int ms = 700)
    {
        // Goes from 1 to min and back, forever, until Stop clears it.
        var a = new DoubleAnimation(1, min, TimeSpan.FromMilliseconds(ms))
        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() };
        el.BeginAnimation(UIElement.OpacityProperty, a);
    }

    public static void Stop(UIElement el, double opacity = 1)
    {
        // Removing the animation with null is needed, otherwise the animated value would keep
        // overriding the opacity set on the next line.
        el.BeginAnimation(UIElement.OpacityProperty, null);
        el.Opacity = opacity;
    }

    /// <summary>Três pontos subindo em sequência.</summary>
    public static FrameworkElement TypingDots(Brush brush)
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(2, 8, 0, 8) };
        for (int i = 0; i < 3; i++)
        {
            var d = new Ellipse { Width = 7, Height = 7, Fill = brush, Margin = new Thickness(0, 0, 5, 0), Opacity = 0.25 };
            var t = new TranslateTransform();
            d.RenderTransform = t;
            // Delays of 0, 160 and 320 ms make the dots rise one after another.
            var delay = TimeSpan.FromMilliseconds(i * 160);
            d.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0.25, 1, TimeSpan.FromMilliseconds(420)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, BeginTime = delay, EasingFunction = new SineEase() });
            t.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, -3, TimeSpan.FromMilliseconds(420)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, BeginTime = delay, EasingFunction = new SineEase() });
            panel.Children.Add(d);
        }
        return panel;
    }

    /// <summary>Gira até o ângulo indicado, partindo do ângulo atual.</summary>
    public static void Rotate(FrameworkElement el, double to, int ms = 180)
    {
        // An existing RotateTransform is reused, so the turn starts from its current angle; any
        // other transform is replaced.
        if (el.RenderTransform is not RotateTransform rt)
        {
            rt = new RotateTransform();
            el.RenderTransform = rt;
            el.RenderTransformOrigin = new Point(.5, .5);
        }
        rt.BeginAnimation(RotateTransform.AngleProperty, Tween(rt.Angle, to, ms));
    }

    /// <summary>Rodando indefinidamente (ícone de "carregando")</summary>
    public static void Spin(FrameworkElement el)
    {
        var rt = new RotateTransform();
        el.RenderTransform = rt;
        el.RenderTransformOrigin = new Point(.5, .5);
        rt.BeginAnimation(RotateTransform.AngleProperty,
            new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(1100)) { RepeatBehavior = RepeatBehavior.Forever });
    }

    public static void StopSpin(FrameworkElement el)
    {
        // Stops the animation before the transform is reset to Identity.
        if (el.RenderTransform is RotateTransform rt) rt.BeginAnimation(RotateTransform.AngleProperty, null);
        el.RenderTransform = Transform.Identity;
    }

    /// <summary>Repassa a roda do mouse ao elemento pai, para que a rolagem vá para quem está
    /// em volta em vez de ficar no próprio elemento.</summary>
    public static void PassWheelToParent(UIElement el)
    {
        el.PreviewMouseWheel += (s, e) =>
        {
            if (e.Handled) return;
            // Marking the event handled stops the element itself from scrolling.
            e.Handled = true;
            if (System.Windows.Media.VisualTreeHelper.GetParent((DependencyObject)s) is not UIElement parent) return;
            // A new MouseWheel event is raised on the parent, so it bubbles up from there as a
            // normal wheel event.
            var ev = new System.Windows.Input.MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent, Source = s };
            parent.RaiseEvent(ev);
        };
    }
}
