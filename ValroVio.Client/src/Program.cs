/*
 * Starts the WPF client, or runs a single maintenance command and exits. Service install,
 * uninstall, update, sync verification, uninstall cleanup and update checks each go to a helper,
 * and that helper's return value becomes the process exit code. Otherwise a session-scoped named
 * mutex lets only the first launch build the window. Later launches signal a named event that a
 * background watcher thread turns into a UI-thread call to show the window, and a second named
 * event requests an orderly exit the same way. BrandTheme holds the frozen palette, fonts and
 * factory methods that build the dark, lime-accented controls.
 */
using System;
using Microsoft.Win32;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ValroVio.Protocol;

namespace ValroVio.Client
{
    public static class Program
    {
        /// <summary>
        /// The "Local\" prefix scopes these kernel object names to the current logon session, so
        /// another session can run its own instance. A later launch finds the running one only
        /// through these exact names.
        /// </summary>
        private const string SingleInstanceMutexName = "Local\\ValroVio_Client_SingleInstance";
        private const string ActivateEventName = "Local\\ValroVio_Client_ActivateWindow";
        private const string GracefulExitEventName = "Local\\ValroVio_Client_GracefulExit";

        [STAThread]
        public static void Main(string[] args)
        {
            // The switches are checked in this order and only the first match runs: passing both
            // --service-install and --check-update runs only the install. Each argument is
            // compared whole and without regard to case.
            if (args.Any(a => a.Equals("--service-install", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(WindowsServiceHelper.RunElevatedServiceInstall(args));
                // Environment.Exit ends the process, so this return is never reached at run time.
                return;
            }
            if (args.Any(a => a.Equals("--service-uninstall", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(WindowsServiceHelper.RunElevatedServiceUninstall());
                return;
            }
            if (args.Any(a => a.Equals("--service-update", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(WindowsServiceHelper.RunElevatedServiceUpdate(args));
                return;
            }
            if (args.Any(a => a.Equals("--verify-service-sync", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(WindowsServiceHelper.RunVerifyServiceSyncCli(args));
                return;
            }
            if (args.Any(a => a.Equals("--uninstall-cleanup", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(WindowsServiceHelper.RunElevatedUninstallCleanup());
                return;
            }
            if (args.Any(a => a.Equals("--check-update", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(WindowsAutoUpdater.RunCheckOnlyCli());
                return;
            }

            // Either switch starts the app hidden. The flag goes to MainWindow and also picks
            // which Application.Run overload is used below.
            var startInTray = args.Any(a =>
                a.Equals("--minimized", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("--tray", StringComparison.OrdinalIgnoreCase));

            // The mutex is requested as initially owned, and isFirstInstance is false when the
            // name already exists. Because of the using, the handle stays open until Main returns,
            // which keeps the name claimed for the whole life of the app.
            using var mutex = new Mutex(true, SingleInstanceMutexName, out var isFirstInstance);
            if (!isFirstInstance)
            {
                // Another instance owns the mutex: ask it to bring its window forward.
                try
                {
                    // OpenExisting throws if the first instance has claimed the mutex but not yet
                    // created its event. The empty catch swallows that, and this launch then exits
                    // without activating anything.
                    using var existing = EventWaitHandle.OpenExisting(ActivateEventName);
                    existing.Set();
                }
                catch
                {
                }
                // A second launch never builds a window, and the using above releases its mutex
                // handle on return.
                return;
            }

            // AutoReset means each Set wakes exactly one WaitAny and then resets itself, so every
            // extra launch triggers exactly one activation. Any process in the session that opens
            // the exit event by name can request a shutdown.
            using var activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
            using var gracefulExitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, GracefulExitEventName);

            // With OnExplicitShutdown, closing or hiding the window does not end the app; only an
            // explicit Shutdown call does. This is what keeps the tray mode running with no
            // visible window.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var window = new MainWindow(startInTray);
            app.MainWindow = window;
            // On logoff or system shutdown, the window is sent down its own exit path rather than
            // left for Windows to kill.
            app.SessionEnding += (_, _) => window.RequestExplicitExit();

            // This source is cancelled in the finally block after the message loop ends. Its
            // WaitHandle is the third wait slot, which is how the blocked watcher thread wakes up
            // and stops.
            using var stopWait = new CancellationTokenSource();
            var watcher = new Thread(() =>
            {
                // The array order defines the meaning of WaitAny's return value: 0 is activate, 1
                // is exit, 2 is stop. Reordering the array would require matching changes to the
                // branches below.
                var handles = new WaitHandle[] { activateEvent, gracefulExitEvent, stopWait.Token.WaitHandle };
                while (!stopWait.IsCancellationRequested)
                {
                    var signaled = WaitHandle.WaitAny(handles);
                    if (signaled == 0)
                    {
                        try
                        {
                            // The watcher runs off the UI thread, so window calls are posted
                            // through the dispatcher with BeginInvoke. Any exception from posting
                            // is ignored so the loop can keep waiting.
                            window.Dispatcher.BeginInvoke(new Action(() => window.ShowAndActivateFromTray()));
                        }
                        catch
                        {
                        }
                    }
                    else if (signaled == 1)
                    {
                        try
                        {
                            window.Dispatcher.BeginInvoke(new Action(() => window.RequestExplicitExit()));
                        }
                        catch
                        {
                        }
                        // After an exit request the loop ends, so later activation signals are no
                        // longer acted on.
                        break;
                    }
                    else
                    {
                        // Index 2 is the cancellation handle, set only by the finally block below.
                        break;
                    }
                }
            })
            {
                // As a background thread, it will not keep the process alive if Main returns while
                // the thread is still blocked in WaitAny.
                IsBackground = true,
                Name = "ValroVio.SingleInstanceWatcher"
            };
            watcher.Start();

            try
            {
                // Run() with no argument starts the message loop without showing anything, which
                // is the tray start; Run(window) shows the window first.
                if (startInTray)
                {
                    app.Run();
                }
                else
                {
                    app.Run(window);
                }
            }
            finally
            {
                // This runs even if the message loop throws, so the watcher always gets its stop
                // signal before the handles are disposed.
                stopWait.Cancel();
            }
        }
    }

    /// <summary>
    /// Shared brushes, fonts and control factories for the dark theme. Every factory returns a new
    /// control, so results can be placed in separate parents.
    /// </summary>
    internal static class BrandTheme
    {
        /// <summary>
        /// Hex strings are either #RRGGBB or #AARRGGBB. With eight digits the alpha comes first:
        /// LimeDim "#28C8F13A" is Lime at alpha 0x28 (40 of 255, about 16%).
        /// </summary>
        public static readonly SolidColorBrush Ink = Freeze("#0D0E0B");
        public static readonly SolidColorBrush StageBg = Freeze("#080908");
        public static readonly SolidColorBrush Panel = Freeze("#131411");
        public static readonly SolidColorBrush Graphite = Freeze("#17191A");
        public static readonly SolidColorBrush GraphiteTranslucent = Freeze("#F017191A");
        public static readonly SolidColorBrush InkTranslucent = Freeze("#D80D0E0B");
        public static readonly SolidColorBrush Raised = Freeze("#222526");
        public static readonly SolidColorBrush HoverRaised = Freeze("#2C3032");
        public static readonly SolidColorBrush Line = Freeze("#2E3234");
        public static readonly SolidColorBrush Lime = Freeze("#C8F13A");
        public static readonly SolidColorBrush LimeHover = Freeze("#D7F763");
        public static readonly SolidColorBrush LimeDim = Freeze("#28C8F13A");
        public static readonly SolidColorBrush Paper = Freeze("#F5F6F2");
        public static readonly SolidColorBrush Soft = Freeze("#C8CCC4");
        public static readonly SolidColorBrush Muted = Freeze("#8F948B");
        public static readonly SolidColorBrush Dim = Freeze("#5D625A");
        public static readonly SolidColorBrush Coral = Freeze("#FF5A5F");
        public static readonly SolidColorBrush CoralDim = Freeze("#30FF5A5F");
        public static readonly SolidColorBrush Amber = Freeze("#F5A623");
        public static readonly SolidColorBrush AmberDim = Freeze("#28F5A623");
        public static readonly SolidColorBrush Transparent = Brushes.Transparent;

        /// <summary>
        /// Each FontFamily lists fallbacks that WPF tries from left to right when the first face is
        /// not installed.
        /// </summary>
        public static readonly System.Windows.Media.FontFamily UiFont = new("Segoe UI Variable Text, Microsoft YaHei UI, Segoe UI");
        public static readonly System.Windows.Media.FontFamily MonoFont = new("Cascadia Mono, Consolas, Courier New");

        /// <summary>
        /// Freezing makes the brush immutable and usable from any thread, which is why one static
        /// instance can be shared by every control.
        /// </summary>
        private static SolidColorBrush Freeze(string hex)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        // ── Visual primitives ─────────────────

        /// <summary>S-Link mark: two overlapping outlined ellipses, offset diagonally.</summary>
        public static UIElement CreateSLinkMark(double size, Brush? topBrush = null, Brush? bottomBrush = null)
        {
            var top = topBrush ?? Lime;
            var bottom = bottomBrush ?? Paper;
            var canvas = new Canvas { Width = size, Height = size };
            // Worked example at size 20: stroke = max(1.6, 2.8) = 2.8 and r = 6, so each ellipse
            // is 12 across. The top ellipse sits at (3.2, 2.4) and the bottom at (20-12-3.2,
            // 20-12-2.4) = (4.8, 5.6). Below a size of about 11.4, the 1.6 floor sets the stroke
            // width.
            var stroke = Math.Max(1.6, size * 0.14);
            var r = size * 0.30;

            var topEllipse = new System.Windows.Shapes.Ellipse
            {
                Width = r * 2, Height = r * 2, Stroke = top, StrokeThickness = stroke
            };
            Canvas.SetLeft(topEllipse, size * 0.16);
            Canvas.SetTop(topEllipse, size * 0.12);

            var bottomEllipse = new System.Windows.Shapes.Ellipse
            {
                Width = r * 2, Height = r * 2, Stroke = bottom, StrokeThickness = stroke
            };
            // This mirrors the top ellipse's 0.16 and 0.12 insets from the opposite corner, so the
            // pair stays centred on the diagonal.
            Canvas.SetLeft(bottomEllipse, size - r * 2 - size * 0.16);
            Canvas.SetTop(bottomEllipse, size - r * 2 - size * 0.12);

            // Draw bottom first so the lime S sits on top where they meet.
            canvas.Children.Add(bottomEllipse);
            canvas.Children.Add(topEllipse);
            return canvas;
        }

        /// <summary>Bordered dark card, the standard secondary-panel shape (radius 18, 20px padding).</summary>
        public static Border CreateCard(double radius = 18, Thickness? padding = null, Brush? bg = null) =>
            new()
            {
                Background = bg ?? Graphite,
                BorderBrush = Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(radius),
                Padding = padding ?? new Thickness(20)
            };

        /// <summary>Lime primary CTA: semibold ink on lime, hover #D7F763, clicking never changes color.</summary>
        public static Button CreateLimeButton(string text, double height = 40, double fontSize = 13.5) =>
            new()
            {
                Content = text,
                Height = height,
                Padding = new Thickness(18, 0, 18, 0),
                Foreground = Ink,
                Background = Lime,
                FontFamily = UiFont,
                FontSize = fontSize,
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(0),
                Template = BuildRoundedButtonTemplate(12, Lime, LimeHover, Lime, 0.45)
            };

        /// <summary>Dark secondary button; <paramref name="danger"/> flips the label/border color to warning red.</summary>
        public static Button CreateQuietButton(string text, double height = 32, double fontSize = 12.5, bool danger = false)
        {
            // With danger set, the idle fill is the translucent red and the hover fill is solid
            // Coral; the pressed fill reuses the idle one.
            var baseBg = danger ? CoralDim : Raised;
            var hoverBg = danger ? Coral : HoverRaised;
            var btn = new Button
            {
                Content = text,
                Height = height,
                Padding = new Thickness(12, 0, 12, 0),
                Foreground = danger ? Coral : Paper,
                Background = baseBg,
                FontFamily = UiFont,
                FontSize = fontSize,
                FontWeight = FontWeights.Medium,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderBrush = danger ? Coral : Line,
                BorderThickness = new Thickness(1),
                Template = BuildRoundedButtonTemplate(10, baseBg, hoverBg, baseBg, 0.40)
            };
            // The template only swaps the background, and the danger hover fill is solid Coral.
            // The label therefore switches to Paper while the pointer is over it and back to Coral
            // on leave, so it never becomes red on red.
            if (danger)
            {
                btn.MouseEnter += (_, __) => btn.Foreground = Paper;
                btn.MouseLeave += (_, __) => btn.Foreground = Coral;
            }
            return btn;
        }

        /// <summary>Toolbar pill button with a transparent idle background; <paramref name="isDanger"/> shows
        /// the label in warning red with a red hover.</summary>
        public static Button CreatePillButton(string label, string tooltip, bool isDanger = false)
        {
            // Pill buttons are idle-transparent. A danger pill hovers in translucent red, and both
            // kinds show Raised while pressed.
            return new Button
            {
                Content = label,
                ToolTip = tooltip,
                Height = 28,
                MinWidth = 28,
                Padding = new Thickness(8, 0, 8, 0),
                Foreground = isDanger ? Coral : Soft,
                Background = Transparent,
                FontFamily = UiFont,
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(0),
                Template = BuildRoundedButtonTemplate(11, Transparent, isDanger ? CoralDim : Raised, Raised, 0.40)
            };
        }

        /// <summary>Restyles a pill button; <paramref name="tone"/> is "lime" (ink on lime fill),
        /// "amber", "danger", or anything else for the default grey idle tone.</summary>
        public static void SetPillButtonTone(Button btn, string tone)
        {
            // Tone names are matched exactly and case-sensitively; any other value, including
            // null, falls to the default branch. Each call swaps in a freshly built template, so
            // the tone can be changed repeatedly on the same button.
            switch (tone)
            {
                case "lime":
                    btn.Foreground = Ink;
                    btn.Template = BuildRoundedButtonTemplate(11, Lime, LimeHover, Lime, 0.50);
                    break;
                case "amber":
                    btn.Foreground = Amber;
                    // All three brushes are AmberDim, so an amber pill shows no hover or press
                    // change.
                    btn.Template = BuildRoundedButtonTemplate(11, AmberDim, AmberDim, AmberDim, 0.50);
                    break;
                case "danger":
                    btn.Foreground = Coral;
                    btn.Template = BuildRoundedButtonTemplate(11, Transparent, CoralDim, CoralDim, 0.50);
                    break;
                default:
                    btn.Foreground = Soft;
                    btn.Template = BuildRoundedButtonTemplate(11, Transparent, Raised, HoverRaised, 0.50);
                    break;
            }
        }

        /// <summary>
        /// The root Border is named "bd" so the trigger setters below can target it by name.
        /// BorderBrush, BorderThickness and Padding are template-bound to the button, but the fill
        /// comes only from these arguments. Setting Button.Background after applying the template
        /// therefore does not change what is drawn.
        /// </summary>
        public static ControlTemplate BuildRoundedButtonTemplate(double radius, Brush normalBg, Brush hoverBg, Brush pressedBg, double disabledOpacity)
        {
            var template = new ControlTemplate(typeof(System.Windows.Controls.Button));
            var border = new System.Windows.FrameworkElementFactory(typeof(Border), "bd");
            border.SetValue(Border.BackgroundProperty, normalBg);
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            border.SetValue(Border.BorderBrushProperty, new System.Windows.TemplateBindingExtension(System.Windows.Controls.Button.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new System.Windows.TemplateBindingExtension(System.Windows.Controls.Button.BorderThicknessProperty));
            border.SetValue(Border.PaddingProperty, new System.Windows.TemplateBindingExtension(System.Windows.Controls.Button.PaddingProperty));
            var presenter = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            border.AppendChild(presenter);
            template.VisualTree = border;

            var hover = new System.Windows.Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new System.Windows.Setter(Border.BackgroundProperty, hoverBg, "bd"));
            template.Triggers.Add(hover);

            // The pressed trigger is added after the hover trigger, so when both are true the
            // later one wins and the pressed brush shows.
            var pressed = new System.Windows.Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new System.Windows.Setter(Border.BackgroundProperty, pressedBg, "bd"));
            template.Triggers.Add(pressed);

            var disabled = new System.Windows.Trigger { Property = System.Windows.Controls.Control.IsEnabledProperty, Value = false };
            // Opacity is set on the Border, which also contains the ContentPresenter, so the label
            // fades together with the fill.
            disabled.Setters.Add(new System.Windows.Setter(System.Windows.UIElement.OpacityProperty, disabledOpacity, "bd"));
            template.Triggers.Add(disabled);
            return template;
        }

        /// <summary>Dark rounded (12px) popup host for context menus: Graphite background, line border, 4px padding.</summary>
        public static ContextMenu CreateDarkContextMenu()
        {
            var menu = new ContextMenu
            {
                Background = Graphite,
                Foreground = Paper,
                BorderBrush = Line,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4)
            };
            // The template uses fixed brushes rather than template bindings, so the Background,
            // BorderBrush and Padding set on the menu above do not affect what is drawn.
            var template = new ControlTemplate(typeof(ContextMenu));
            var border = new System.Windows.FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, Graphite);
            border.SetValue(Border.BorderBrushProperty, Line);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
            border.SetValue(Border.PaddingProperty, new Thickness(4));
            var itemsHost = new System.Windows.FrameworkElementFactory(typeof(StackPanel));
            // IsItemsHost marks this StackPanel as the panel that receives the menu's items;
            // without it the template would have nowhere to place them.
            itemsHost.SetValue(StackPanel.IsItemsHostProperty, true);
            border.AppendChild(itemsHost);
            template.VisualTree = border;
            menu.Template = template;
            return menu;
        }

        /// <summary>
        /// The item is disabled so it cannot be clicked and only labels the group below it.
        /// </summary>
        public static MenuItem CreateMenuSectionHeader(string title) =>
            new()
            {
                Header = title,
                IsEnabled = false,
                Foreground = Muted,
                FontFamily = UiFont,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(8, 5, 8, 3)
            };

        public static System.Windows.Controls.Separator CreateMenuSeparator() =>
            new()
            {
                Background = Line,
                Margin = new Thickness(6, 4, 6, 4),
                Height = 1
            };

        /// <summary>Dark menu item; a "✓  "/"    " prefix marks checked/unchecked when <paramref name="isChecked"/>
        /// is non-null, and <paramref name="danger"/> flips the label to warning red.</summary>
        public static MenuItem CreateMenuItem(string title, Action onClick, bool? isChecked = null, bool danger = false)
        {
            // Three states: null adds no prefix, true adds a check mark and two spaces, and false
            // adds four spaces so checked and unchecked labels roughly line up. For the colour,
            // danger takes precedence over checked: danger with isChecked true is still Coral.
            var prefix = isChecked == null ? "" : (isChecked == true ? "✓  " : "    ");
            var item = new MenuItem
            {
                Header = prefix + title,
                Foreground = danger ? Coral : isChecked == true ? Lime : Paper,
                Background = Transparent,
                FontFamily = UiFont,
                FontSize = 12.5,
                Padding = new Thickness(8, 5, 12, 5),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // The callback is captured by the handler and invoked on every click, with no guard
            // against repeated clicks.
            item.Click += (_, __) => onClick();
            return item;
        }

        /// <summary>
        /// A sub-menu gets no Click handler; it only hosts the child items the caller adds to it.
        /// Its Graphite background differs from CreateMenuItem's transparent one.
        /// </summary>
        public static MenuItem CreateSubMenu(string title, bool danger = false) =>
            new()
            {
                Header = title,
                Foreground = danger ? Coral : Paper,
                Background = Graphite,
                FontFamily = UiFont,
                FontSize = 12.5,
                Padding = new Thickness(8, 5, 12, 5),
                Cursor = System.Windows.Input.Cursors.Hand
            };

        /// <summary>
        /// The starting state comes from isChecked, and the caller reads or handles IsChecked to
        /// track later changes.
        /// </summary>
        public static CheckBox CreateDarkCheckBox(string label, bool isChecked) =>
            new()
            {
                Content = label,
                IsChecked = isChecked,
                Foreground = Paper,
                FontFamily = UiFont,
                FontSize = 13,
                Margin = new Thickness(0, 6, 0, 6),
                Cursor = System.Windows.Input.Cursors.Hand
            };
    }
}
