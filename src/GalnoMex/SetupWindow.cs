/*
 * Runs a frameless installer window that moves through pages by replacing the contents of one body
 * slot and one footer slot. The constructor builds the fixed frame and the reusable elements, then
 * opens the installed page or the choice page depending on Installer.AnythingInstalled. On the
 * install path, RunAsync copies the ticked cards into _chosen and runs an Installer. Its Progress
 * reports are passed to the UI thread to animate the bar, and on success the window moves to
 * ShowFinish, which reads _chosen again for shortcuts and launching. The removal path runs
 * ShowInstalled, ShowUninstallConfirm, UninstallAsync, and every path ends in
 * Application.Current.Shutdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Lanlevan.Core.Ui;

namespace GalnoMex;

// The installer UI: one question, pick one or both apps, then a single
// progress bar, then done.
internal sealed class SetupWindow : Window
{
    /// <summary>
    /// Handed to each new Installer only when it is not null or whitespace; otherwise the Installer
    /// keeps its own ManifestUrl.
    /// </summary>
    readonly string? _manifestUrl;
    /// <summary>
    /// Every page writes both slots; setting the footer to null during work leaves no button that
    /// could start a second run.
    /// </summary>
    readonly ContentControl _body = new(), _footer = new();

    // The two choices, owned here so Back can put them on a fresh page without
    // two cards ending up in the visual tree at once.
    readonly Card _hub, _companion;
    /// <summary>
    /// Rebuilt at the start of each RunAsync and read later by the Finish handler, so it always
    /// matches the last attempted install.
    /// </summary>
    List<Component> _chosen = [];
    // The choice page's last Refresh handler, kept so the next visit can unhook it from the cards.
    Action? _refresh;

    // The bar fills as files arrive. A Border rather than a WPF ProgressBar,
    // so the fill can animate instead of snapping.
    readonly Border _fill, _track;
    /// <summary>
    /// Like _track, this one instance is reused by every attempt, so its colour is reset at the
    /// start of each run.
    /// </summary>
    readonly TextBlock _status;

    public SetupWindow(string? manifestUrl = null)
    {
        _manifestUrl = manifestUrl;
        Title = Text.Get("GalnoMex", "Установка Lanlevan");
        Width = 400;
        Height = 450;

        // A frameless window that draws its own title bar.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Background = Look.Bg;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;

        FontFamily = Look.Font;
        FontSize = 14;
        Foreground = Look.Text;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);

        // The fill target in Show is computed from this track's Width, so changing the 300
        // rescales the whole bar; the fill is left-aligned and starts at 0 so it grows from the
        // left edge.
        _track = new Border
        {
            Height = 2,
            Width = 300,
            Background = Look.Outline,
            CornerRadius = new CornerRadius(1),
            Margin = new Thickness(0, 50, 0, 0),
            Child = _fill = new Border
            {
                Background = Look.Text,
                CornerRadius = new CornerRadius(1),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 0
            }
        };
        _status = new TextBlock
        {
            FontSize = 12,
            Foreground = Look.TextSecondary,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 320,
            Margin = new Thickness(0, 12, 0, 0)
        };

        // Both cards are built once from the current installed state and reused by every visit to
        // the choice page, so their on/off state survives Back and Reinstall.
        _hub = new Card(Text.Get("Streamer", "Стример"),
            Text.Get("Lanlevan Hub: rewards and effects for your stream",
                     "Lanlevan Hub: награды и эффекты для твоего стрима"),
            Component.Hub.IsInstalled, true);
        _companion = new Card(Text.Get("Streamer's friend", "Друг стримера"),
            Text.Get("Lanlevan Companion: a streamer's effects on your PC",
                     "Lanlevan Companion: эффекты стримера на твоём ПК"),
            Component.Companion.IsInstalled, true);

        // Rows are 40 for the title bar, a 9 gap, and the rest for the content card; the title bar
        // is added without a row, so it lands in row 0.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(9) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        root.Children.Add(TitleBar());
        var page = new Grid();
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // The footer row sizes to its buttons, and the star row gives the body everything above
        // them.
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _body.Margin = new Thickness(0, 33, 0, 0);
        _footer.Margin = new Thickness(0, 0, 0, 16);
        Grid.SetRow(_footer, 1);
        page.Children.Add(_body);
        page.Children.Add(_footer);

        var content = new Border
        {
            Margin = new Thickness(7, 0, 7, 8),
            Background = Look.Active,
            CornerRadius = new CornerRadius(5),
            Child = page
        };
        Grid.SetRow(content, 2);
        root.Children.Add(content);

        Content = root;

        // Decides the first page: the installed page when any component is found, otherwise
        // straight to the choice page.
        if (Installer.AnythingInstalled) ShowInstalled();
        else ShowChoice();
    }

    // What is there already: reinstall, or remove it.
    void ShowInstalled()
    {
        // Only components reporting IsInstalled are named, so with both installed this reads "A +
        // B" using each Title, and with one it is just that title.
        var names = string.Join(" + ", Component.All.Where(c => c.IsInstalled).Select(c => c.Title));

        var panel = new StackPanel();
        panel.Children.Add(Look.StepTitle(Text.Get("Lanlevan is already installed", "Lanlevan уже установлен")));
        panel.Children.Add(Look.StepHint(names));
        panel.Children.Add(Look.StepHint(Text.Get(
            "Reinstall to repair it or add the other app, or remove it from this PC.",
            "Переустанови, чтобы починить или добавить второе приложение, или удали с этого ПК.")));

        var remove = Look.OutlineButton(Text.Get("Uninstall", "Удалить"), false);
        remove.Margin = new Thickness(0, 0, 10, 0);
        remove.Click += (_, _) => ShowUninstallConfirm();
        var reinstall = Look.OutlineButton(Text.Get("Reinstall", "Переустановить"), true);
        // Reinstall reuses the ordinary choice page; the cards already show what is installed.
        reinstall.Click += (_, _) => ShowChoice();

        _body.Content = panel;
        _footer.Content = Pair(remove, reinstall);
    }

    void ShowUninstallConfirm()
    {
        var panel = new StackPanel();
        panel.Children.Add(Look.StepTitle(Text.Get("Remove Lanlevan?", "Удалить Lanlevan?")));
        panel.Children.Add(Look.StepHint(Text.Get(
            "Both apps, their shortcuts and start-with-Windows are removed. Your settings are kept, so a later install picks up where you left off.",
            "Оба приложения, ярлыки и автозапуск будут удалены. Настройки сохранятся, и после новой установки всё будет как было.")));

        var back = Look.OutlineButton(Text.Get("Back", "Назад"), false);
        back.Margin = new Thickness(0, 0, 10, 0);
        back.Click += (_, _) => ShowInstalled();
        var remove = Look.OutlineButton(Text.Get("Uninstall", "Удалить"), true);
        // Errors are caught inside UninstallAsync, so the async lambda never lets one escape to
        // the dispatcher.
        remove.Click += async (_, _) => await UninstallAsync();

        _body.Content = panel;
        _footer.Content = Pair(back, remove);
    }

    async Task UninstallAsync()
    {
        // Kept in a local so the outcome can replace its children in place without building
        // another page.
        var page = new StackPanel();
        page.Children.Add(Look.StepTitle(Text.Get("Removing…", "Удаляем…")));
        _body.Content = page;
        // Clearing the footer removes Back and Uninstall while removal runs.
        _footer.Content = null;

        // Built up front but only shown after the outcome is known, whether removal succeeded or
        // failed.
        var close = Look.OutlineButton(Text.Get("Close", "Закрыть"), true);
        close.Click += (_, _) => Application.Current.Shutdown();

        try
        {
            // Task.Run keeps the window responsive, and the await resumes on the UI thread, so the
            // page can be edited directly afterwards.
            await Task.Run(Installer.Uninstall);

            page.Children.Clear();
            page.Children.Add(Look.StepTitle(Text.Get("Lanlevan has been removed", "Lanlevan удалён")));
            page.Children.Add(Look.StepHint(Text.Get("Thanks for trying it.", "Спасибо, что попробовал.")));
        }
        catch (Exception ex)
        {
            // The failure text comes straight from the exception message, shown in the danger
            // colour; Close is still offered.
            page.Children.Clear();
            page.Children.Add(Look.StepTitle(Text.Get("Could not remove everything", "Не удалось удалить всё")));
            var msg = Look.StepHint(ex.Message);
            msg.Foreground = Look.Danger;
            page.Children.Add(msg);
        }

        _footer.Content = close;
    }

    /// <summary>
    /// Callers give the left button a right margin to space the two.
    /// </summary>
    static StackPanel Pair(Button left, Button right)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(left);
        panel.Children.Add(right);
        return panel;
    }

    UIElement TitleBar()
    {
        var bar = new Grid { Background = Brushes.Transparent };
        bar.MouseLeftButtonDown += (_, e) =>
        {
            // The pressed-state check guards DragMove, which WPF only allows while the left button
            // is down.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        };

        var mark = new Image { Width = 30, Height = 30 };
        RenderOptions.SetBitmapScalingMode(mark, BitmapScalingMode.HighQuality);
        mark.SetBinding(Image.SourceProperty, Logo.Binding());

        var name = new TextBlock { FontSize = 20, Foreground = Look.Text };
        name.Inlines.Add(new System.Windows.Documents.Run("lanlevan"));
        name.Inlines.Add(new System.Windows.Documents.Run(".gg") { Foreground = new SolidColorBrush(Color.FromArgb(0x0D, 0xFF, 0xFF, 0xFF)) });
        mark.Margin = new Thickness(5, 5, 5, 0);
        mark.VerticalAlignment = VerticalAlignment.Top;
        name.Margin = new Thickness(0, 12, 0, 0);
        name.VerticalAlignment = VerticalAlignment.Top;

        var pill = new Border
        {
            Height = 20,
            Padding = new Thickness(6, 0, 6, 0),
            Margin = new Thickness(11, 15, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Background = Look.Active,
            CornerRadius = new CornerRadius(5),
            Child = new TextBlock { Text = Text.Get("Setup", "Установка"), FontSize = 16, Foreground = Look.Text, VerticalAlignment = VerticalAlignment.Center }
        };

        var lockup = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        lockup.Children.Add(mark);
        lockup.Children.Add(name);
        lockup.Children.Add(pill);
        bar.Children.Add(lockup);

        var glyph = new System.Windows.Shapes.Path { Data = Look.Close, Width = 24, Height = 24, Fill = Look.TextSecondary };
        var close = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(8),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 11, 6, 0),
            Child = glyph
        };
        close.MouseEnter += (_, _) => { close.Background = Look.Active; glyph.Fill = Look.Text; };
        close.MouseLeave += (_, _) => { close.Background = Brushes.Transparent; glyph.Fill = Look.TextSecondary; };
        // Marking the press handled stops it bubbling to the bar, so clicking the close button
        // does not start a window drag.
        close.MouseLeftButtonDown += (_, e) => e.Handled = true;
        // Shuts down the whole application on release, not just this window.
        close.MouseLeftButtonUp += (_, _) => Application.Current.Shutdown();
        bar.Children.Add(close);

        return bar;
    }

    void ShowChoice()
    {
        // Back comes here from a page whose buttons are gone, so the cards are
        // detached before they are put back into the row.
        (_hub.Parent as Panel)?.Children.Remove(_hub);
        (_companion.Parent as Panel)?.Children.Remove(_companion);

        // A one-row UniformGrid gives both cards equal width side by side.
        var row = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 39, 0, 0) };
        row.Children.Add(_hub);
        row.Children.Add(_companion);

        var panel = new StackPanel();
        panel.Children.Add(Look.StepTitle(Text.Get("Who are you?", "Кто ты?")));
        panel.Children.Add(Look.StepHint(Text.Get("Pick one or both.", "Можно выбрать оба.")));
        panel.Children.Add(row);
        // Shows where files will go; long paths are cut with an ellipsis past 340.
        panel.Children.Add(new TextBlock
        {
            Text = Installer.InstallRoot,
            FontSize = 10,
            Foreground = Look.TextFootnote,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 340,
            Margin = new Thickness(0, 14, 0, 0)
        });

        var install = Look.OutlineButton(Text.Get("Install", "Установить"), false);
        install.Click += async (_, _) => await RunAsync();

        // Install is enabled only while at least one card is on, and Refresh runs once now so the
        // new button starts in the right state.
        void Refresh() => install.IsEnabled = _hub.IsOn || _companion.IsOn;
        _hub.Changed -= _refresh;
        _companion.Changed -= _refresh;
        _refresh = Refresh;
        _hub.Changed += _refresh;
        _companion.Changed += _refresh;
        Refresh();

        _body.Content = panel;
        _footer.Content = install;
    }

    async Task RunAsync()
    {
        // A new list each run, filled in card order: Hub first, then Companion.
        _chosen = [];
        if (_hub.IsOn) _chosen.Add(Component.Hub);
        if (_companion.IsOn) _chosen.Add(Component.Companion);

        (_track.Parent as Panel)?.Children.Remove(_track);
        (_status.Parent as Panel)?.Children.Remove(_status);

        // The track and status were detached just above because an element can have only one
        // parent, and a retry puts the same instances into this new panel.
        var panel = new StackPanel();
        panel.Children.Add(Look.StepTitle(Text.Get("Installing", "Установка")));
        panel.Children.Add(Look.StepHint(string.Join(" + ", _chosen.Select(c => c.Title))));
        panel.Children.Add(_track);
        panel.Children.Add(_status);
        _body.Content = panel;
        _footer.Content = null;

        _status.Foreground = Look.TextSecondary;
        // Passing null removes the running animation; without it the animated width would override
        // the local value and the bar would not return to 0.
        _fill.BeginAnimation(WidthProperty, null);
        _fill.Width = 0;

        var installer = new Installer();
        // A new Installer per attempt, so Try again never stacks a second Progress handler on the
        // same object.
        if (!string.IsNullOrWhiteSpace(_manifestUrl)) installer.ManifestUrl = _manifestUrl;
        // Dispatcher.Invoke runs Show on the window's thread, whichever thread raises Progress.
        installer.Progress += (message, fraction) => Dispatcher.Invoke(() => Show(message, fraction));

        try
        {
            await installer.InstallAsync(_chosen);
            // The pause is longer than Show's 250 ms animation, so the full bar is visible before
            // the finish page replaces it.
            await Task.Delay(TimeSpan.FromMilliseconds(300));
            ShowFinish();
        }
        catch (Exception ex)
        {
            // Animates the bar back to empty and puts the error text where progress messages were,
            // then recolours it as danger.
            Show(ex.Message, 0);
            _status.Foreground = Look.Danger;

            var retry = Look.OutlineButton(Text.Get("Try again", "Ещё раз"), true);
            // Retry runs RunAsync again, which re-reads the cards and rebuilds _chosen.
            retry.Click += async (_, _) => await RunAsync();
            var back = Look.OutlineButton(Text.Get("Back", "Назад"), false);
            back.Margin = new Thickness(0, 0, 10, 0);
            // Back returns to the choice page, where the same cards keep their state.
            back.Click += (_, _) => ShowChoice();

            _footer.Content = Pair(back, retry);
        }
    }

    /// <summary>
    /// Each update animates toward a width proportional to the fraction, e.g. 0.5 on the 300-wide
    /// track targets 150. No From is set, so each animation starts from the current width and
    /// successive reports glide rather than jump.
    /// </summary>
    void Show(string message, double fraction)
    {
        _status.Text = message;
        _fill.BeginAnimation(WidthProperty,
            new System.Windows.Media.Animation.DoubleAnimation
            {
                To = _track.Width * fraction,
                Duration = TimeSpan.FromMilliseconds(250)
            });
    }

    void ShowFinish()
    {
        // These two cards exist only on this page and are read once, when Finish is clicked.
        var desktop = new Card(
            Text.Get("Desktop shortcut", "Ярлык на рабочем столе"),
            Text.Get("The Start menu already has it", "В меню «Пуск» уже добавлено"),
            true, false);
        var launch = new Card(
            Text.Get("Start now", "Запустить сейчас"),
            null, true, false);

        var options = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 39, 0, 0) };
        options.Children.Add(desktop);
        options.Children.Add(launch);

        var panel = new StackPanel();
        panel.Children.Add(Look.StepTitle(Text.Get("Installed", "Установлено")));
        panel.Children.Add(Look.StepHint(Text.Get("Anything else before we finish?", "Что-нибудь ещё напоследок?")));
        panel.Children.Add(options);

        var finish = Look.OutlineButton(Text.Get("Finish", "Готово"), true);
        finish.Click += (_, _) =>
        {
            // Shortcuts are made only for the components installed in this run, not for others
            // already present.
            if (desktop.IsOn) Installer.CreateDesktopShortcuts(_chosen);
            // Each chosen component is launched before the installer shuts itself down.
            if (launch.IsOn) foreach (var c in _chosen) Installer.Launch(c);
            Application.Current.Shutdown();
        };

        _body.Content = panel;
        _footer.Content = finish;
    }
}
