/*
 * Builds the whole launcher window in code. It sets the properties of a borderless, fixed-size
 * window, adds the control styles, then assembles one 510 by 830 grid inside a Viewbox and finally
 * attaches a name scope that holds every named control. The button, radio button, check box and
 * combo box styles swap in templates that the nested builder class produces on demand, through a
 * function pointer and the service provider given to the populate method. The builders register
 * their key parts by name in the scope the template factory supplies, so selectors that go through
 * Template() can restyle those parts. Most of the layout stacks siblings in one grid cell, places
 * them by fixed top margins, and wires window handlers to some controls.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using Path = Avalonia.Controls.Shapes.Path;

namespace ZalviTec.AvaloniaMockup;

public sealed partial class MainWindow : Window
{
    private static unsafe void PopulateLayout(IServiceProvider serviceProvider, MainWindow window)
    {
        // Collects every control that is given a name below. It is attached to the window and
        // completed only at the end, after all registrations.
        var nameScope = new NameScope();

        // Sets the element's Name, registers the element under that same key, and returns it, so
        // an element can be built and named in one expression. Every name passed here in this
        // method is distinct.
        T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        window.Title = "Gunmen / BlazeMen Launcher";
        // This size matches the 510 by 830 root grid below, so the Viewbox draws the layout at a
        // scale of one, and CanResize false keeps it at that size.
        window.Width = 510d;
        window.Height = 830d;
        // The icon comes from an embedded asset whose stream is opened at once, while the window
        // is being built.
        window.Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://ZalviTec.AvaloniaMockup/Assets/Branding/default.ico")));
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // With no system decorations the window has no title bar or frame of its own. The header's
        // pointer handler and the three window buttons stand in for them.
        window.SystemDecorations = SystemDecorations.None;
        window.CanResize = false;
        // A transparent level together with a transparent background lets the area outside the
        // artwork's margins show whatever lies behind the window.
        window.TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        window.Background = new ImmutableSolidColorBrush(Colors.Transparent);
        // Text that sets no foreground of its own inherits this brush.
        window.Foreground = new ImmutableSolidColorBrush(4280695344u);
        // Layout rounding snaps sizes and positions to whole device pixels, which keeps the many
        // one-pixel borders sharp.
        window.UseLayoutRounding = true;
        window.FontFamily = new FontFamily("Segoe UI");

        // Gives every BitmapLabel, in the launcher and in the settings panel, a drop shadow with
        // zero offset, so the 3-pixel blur forms an even halo around the text.
        window.Styles.Add(new Style(x => x.OfType<BitmapLabel>())
        {
            Setters =
            {
                new Setter(Visual.EffectProperty, new DropShadowEffect
                {
                    Color = Color.FromUInt32(4279573266u),
                    OffsetX = 0d,
                    OffsetY = 0d,
                    BlurRadius = 3d,
                    Opacity = 1d
                })
            }
        });

        // The shared look for the two text entries with the entry class: 44 high, 16-point text
        // centred vertically, and 12 pixels of padding on each side.
        window.Styles.Add(new Style(x => x.OfType<TextBox>().Class("entry"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 44d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12d, 0d, 12d, 0d)),
                new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.FontSizeProperty, 16d),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(4294966246u)),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(4280564529u)),
                new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(4286481758u)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4d, 4d, 4d, 4d)),
                new Setter(TextBox.CaretBrushProperty, new ImmutableSolidColorBrush(4293972088u))
            }
        });

        // While an entry has focus, this reaches the Border named border in its template and
        // repeats the unfocused background and border brushes, so focusing a field does not
        // recolour it.
        window.Styles.Add(new Style(x => x.OfType<TextBox>().Class("entry").Class(":focus").Template().OfType<Border>().Name("border"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(4280564529u)),
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(4286481758u))
            }
        });

        // Window buttons are 29 by 28, unfocusable by default and drawn by the WindowButton
        // builder. A button that sets Focusable or Background itself keeps its local value over
        // these setters.
        window.Styles.Add(new Style(x => x.OfType<Button>().Class("window"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 29d),
                new Setter(Layoutable.HeightProperty, 28d),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(3038918441u)),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(4294965470u)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(InputElement.FocusableProperty, false),
                new Setter(TemplatedControl.TemplateProperty, new ControlTemplate
                {
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&TemplateBuilders.WindowButton, serviceProvider)
                })
            }
        });

        // Hover changes only Background. The WindowButton template binds its face to that
        // property, which is how the new colour reaches the screen.
        window.Styles.Add(new Style(x => x.OfType<Button>().Class("window").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(2770480928u))
            }
        });

        // Project buttons drop the usual radio look: the ProjectButton template shows only a
        // bordered face around the content image.
        window.Styles.Add(new Style(x => x.OfType<RadioButton>().Class("project"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(TemplatedControl.TemplateProperty, new ControlTemplate
                {
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&TemplateBuilders.ProjectButton, serviceProvider)
                })
            }
        });

        // Targets the ProjectFace border inside a checked project button's template. This works
        // only because the builder registers that name in the template's scope and sets its own
        // values at template priority, below style setters.
        window.Styles.Add(new Style(x => x.OfType<RadioButton>().Class("project").Class(":checked").Template().OfType<Border>().Name("ProjectFace"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(4283720517u)),
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(4291280760u))
            }
        });

        // Both this and the plain checked style match a checked button with the blaze class.
        // Because this one is added later, it wins there and gives that project its own checked
        // colours.
        window.Styles.Add(new Style(x => x.OfType<RadioButton>().Class("project").Class(":checked").Class("blaze").Template().OfType<Border>().Name("ProjectFace"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(4285679663u)),
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(4292123233u))
            }
        });

        // Visible keyboard focus recolours ProjectFace's border. As the last project style, it
        // also takes precedence over the checked border colour while focus shows.
        window.Styles.Add(new Style(x => x.OfType<RadioButton>().Class("project").Class(":focus-visible").Template().OfType<Border>().Name("ProjectFace"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(4294963372u))
            }
        });

        // The launch template binds its face to Background, so this style and the two after it
        // only need to change that one property for idle, hover and pressed.
        window.Styles.Add(new Style(x => x.OfType<Button>().Class("launch"))
        {
            Setters =
            {
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(4291601197u)),
                new Setter(TemplatedControl.TemplateProperty, new ControlTemplate
                {
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&TemplateBuilders.LaunchButton, serviceProvider)
                })
            }
        });

        window.Styles.Add(new Style(x => x.OfType<Button>().Class("launch").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(4293047355u))
            }
        });

        // Pressed is added after pointerover, so while the button is held down both match and the
        // pressed colour wins.
        window.Styles.Add(new Style(x => x.OfType<Button>().Class("launch").Class(":pressed"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(4288970019u))
            }
        });

        // The remember box uses a custom template: a 20 by 20 face holding a tick, followed by the
        // caption.
        window.Styles.Add(new Style(x => x.OfType<CheckBox>().Class("remember"))
        {
            Setters =
            {
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(TemplatedControl.TemplateProperty, new ControlTemplate
                {
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&TemplateBuilders.RememberCheckBox, serviceProvider)
                })
            }
        });

        // The tick is hidden at template priority in its builder; this setter outranks that and
        // shows it only while the box is checked.
        window.Styles.Add(new Style(x => x.OfType<CheckBox>().Class("remember").Class(":checked").Template().OfType<Path>().Name("CheckMark"))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, true)
            }
        });

        // Hover, like visible keyboard focus in the next style, gives CheckFace the same highlight
        // border, replacing the default set at template priority.
        window.Styles.Add(new Style(x => x.OfType<CheckBox>().Class("remember").Class(":pointerover").Template().OfType<Border>().Name("CheckFace"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(4293444956u))
            }
        });

        window.Styles.Add(new Style(x => x.OfType<CheckBox>().Class("remember").Class(":focus-visible").Template().OfType<Border>().Name("CheckFace"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(4293444956u))
            }
        });

        // The picker's template comes from LanguageComboBox, which reuses a separately built combo
        // box template and hands its PART_ names to the template scope.
        window.Styles.Add(new Style(x => x.OfType<ComboBox>().Class("language"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(4280564529u)),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(4294966246u)),
                new Setter(TemplatedControl.TemplateProperty, new ControlTemplate
                {
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&TemplateBuilders.LanguageComboBox, serviceProvider)
                })
            }
        });

        // This matches every ComboBoxItem under the window, not only the picker's. Each row gets
        // the LanguageRow template with 12 by 8 padding.
        window.Styles.Add(new Style(x => x.OfType<ComboBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(4294966246u)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12d, 8d, 12d, 8d)),
                new Setter(TemplatedControl.TemplateProperty, new ControlTemplate
                {
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&TemplateBuilders.LanguageRow, serviceProvider)
                })
            }
        });

        // Hover and selection give the template's Row border one shared highlight colour, so an
        // item that is both hovered and selected looks the same as either state alone.
        window.Styles.Add(new Style(x => x.OfType<ComboBoxItem>().Class(":pointerover").Template().OfType<Border>().Name("Row"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(4283525188u))
            }
        });

        window.Styles.Add(new Style(x => x.OfType<ComboBoxItem>().Class(":selected").Template().OfType<Border>().Name("Row"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(4283525188u))
            }
        });

        // Every element is laid out against this fixed 510 by 830 design size. If the client area
        // ever differs, the Uniform Viewbox scales the layout as a whole: at 255 by 415 everything
        // would be drawn at half size, with proportions kept.
        var mockupRoot = Named(new Grid { Width = 510d, Height = 830d }, "MockupRoot");
        window.Content = new Viewbox { Stretch = Stretch.Uniform, Child = mockupRoot };

        // The launcher surface and, later, the settings overlay share the root grid's single cell;
        // the child added last is drawn on top.
        var launcherSurface = Named(new Grid(), "LauncherSurface");
        mockupRoot.Children.Add(launcherSurface);

        // The background artwork sits inside a 4, 18, 4, 7 margin and is left out of hit testing,
        // so pointer input goes to the controls layered over it.
        launcherSurface.Children.Add(new NineSliceImage
        {
            Asset = "westScoreboardBg.png",
            Slice = new Thickness(56d, 48d, 56d, 48d),
            Edge = new Thickness(35d, 32d, 35d, 32d),
            Margin = new Thickness(4d, 18d, 4d, 7d),
            IsHitTestVisible = false
        });

        // The header covers the top 166 pixels. Its transparent but non-null background makes the
        // whole band take pointer presses, not just its children, so DragHeader also fires on
        // empty areas.
        var header = new Grid
        {
            Height = 166d,
            VerticalAlignment = VerticalAlignment.Top,
            Background = new ImmutableSolidColorBrush(Colors.Transparent)
        };
        header.PointerPressed += window.DragHeader;
        launcherSurface.Children.Add(header);

        // The banner ignores hit tests so that presses on it reach the header's handler.
        header.Children.Add(new ClassicBannerImage { Stretch = Stretch.Uniform, IsHitTestVisible = false });

        // The top-right strip sits 12 from the top and 25 from the right, holding settings,
        // minimize and close in that order, with 5 pixels between neighbours.
        var windowButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0d, 12d, 25d, 0d)
        };
        header.Children.Add(windowButtons);

        // The settings button's local Focusable and Background values take precedence over the
        // window style's setters for those properties.
        var settingsButton = Named(new Button
        {
            Classes = { "window" },
            Focusable = true,
            Background = new ImmutableSolidColorBrush(3038918441u),
            Margin = new Thickness(0d, 0d, 5d, 0d),
            Content = new Path
            {
                Data = Geometry.Parse("M 8,1 L 12,1 12.8,3.7 14.6,4.7 17.2,4.1 19.2,7.6 17.4,9.6 17.4,11.5 19.2,13.5 17.2,17 14.6,16.4 12.8,17.4 12,20 8,20 7.2,17.4 5.4,16.4 2.8,17 0.8,13.5 2.6,11.5 2.6,9.6 0.8,7.6 2.8,4.1 5.4,4.7 7.2,3.7 Z M 10,7 A 3.5,3.5 0 1 0 10,14 A 3.5,3.5 0 1 0 10,7 Z"),
                Fill = new ImmutableSolidColorBrush(4294965470u),
                Width = 15d,
                Height = 15d,
                Stretch = Stretch.Uniform
            }
        }, "SettingsButton");
        // The tooltip and the automation name give this icon-only button a readable label.
        ToolTip.SetTip(settingsButton, "Settings");
        AutomationProperties.SetName(settingsButton, "Settings");
        settingsButton.Click += window.OpenInstallationSettings;
        windowButtons.Children.Add(settingsButton);

        // Minimize and close keep the style's default of no focus, so clicking them leaves
        // keyboard focus where it was.
        var minimizeButton = new Button
        {
            Classes = { "window" },
            Content = new Path
            {
                Data = Geometry.Parse("M 0 0 L 12 0"),
                Stroke = new ImmutableSolidColorBrush(4294965470u),
                StrokeThickness = 2d
            }
        };
        minimizeButton.Click += window.MinimizeWindow;
        AutomationProperties.SetName(minimizeButton, "Minimize");
        windowButtons.Children.Add(minimizeButton);

        var closeButton = new Button
        {
            Classes = { "window" },
            Margin = new Thickness(5d, 0d, 0d, 0d),
            Content = new Path
            {
                Data = Geometry.Parse("M 0 0 L 10 10 M 10 0 L 0 10"),
                Stroke = new ImmutableSolidColorBrush(4294965470u),
                StrokeThickness = 2d
            }
        };
        closeButton.Click += window.CloseWindow;
        AutomationProperties.SetName(closeButton, "Close");
        windowButtons.Children.Add(closeButton);

        // Two equal star columns split the selector's inner width between the two project buttons.
        var projectSelector = Named(new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") }, "ProjectSelector");
        // The frame is 412 by 79 and starts at 176, 10 below the header's 166. A 1-pixel border
        // and 3 pixels of padding on each side leave 404 of width, so each project column gets
        // 202.
        launcherSurface.Children.Add(new Border
        {
            Width = 412d,
            Height = 79d,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0d, 176d, 0d, 0d),
            Background = new ImmutableSolidColorBrush(4280892209u),
            BorderBrush = new ImmutableSolidColorBrush(4285757779u),
            BorderThickness = new Thickness(1d, 1d, 1d, 1d),
            CornerRadius = new CornerRadius(8d, 8d, 8d, 8d),
            Padding = new Thickness(3d, 3d, 3d, 3d),
            Child = projectSelector
        });

        // Both project buttons share the Projects group, so checking one unchecks the other; this
        // one starts checked.
        var gunmenProject = Named(new RadioButton
        {
            GroupName = "Projects",
            Classes = { "project" },
            IsChecked = true
        }, "GunmenProject");
        AutomationProperties.SetName(gunmenProject, "Gunmen");
        // ProjectChanged is attached to both buttons, and IsCheckedChanged fires on uncheck as
        // well as check. One switch of project therefore raises it twice, once per button.
        gunmenProject.IsCheckedChanged += window.ProjectChanged;
        // The 180 by 64 image fits inside its 202-pixel column.
        gunmenProject.Content = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://ZalviTec.AvaloniaMockup/Assets/Projects/Gunmen.png"))),
            Width = 180d,
            Height = 64d
        };
        projectSelector.Children.Add(gunmenProject);

        // The second project carries the blaze class, which selects the alternate checked colours.
        var blazeMenProject = Named(new RadioButton
        {
            GroupName = "Projects",
            Classes = { "project", "blaze" }
        }, "BlazeMenProject");
        // Column 1 is the right half of the selector grid.
        Grid.SetColumn(blazeMenProject, 1);
        AutomationProperties.SetName(blazeMenProject, "BlazeMen");
        blazeMenProject.IsCheckedChanged += window.ProjectChanged;
        blazeMenProject.Content = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://ZalviTec.AvaloniaMockup/Assets/Projects/BlazeMen.png"))),
            Width = 180d,
            Height = 64d
        };
        projectSelector.Children.Add(blazeMenProject);

        // The heading row spans 276 to 313 with 49 of side margin. The heading takes the star
        // column and the badge takes its natural width in the Auto column.
        var headingRow = new Grid
        {
            Margin = new Thickness(49d, 276d, 49d, 0d),
            Height = 37d,
            VerticalAlignment = VerticalAlignment.Top,
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        launcherSurface.Children.Add(headingRow);

        // The 14-pixel right margin keeps a gap between the heading and the badge.
        headingRow.Children.Add(Named(new BitmapLabel
        {
            Text = "SIGN IN",
            FontSize = 25d,
            ShrinkToFit = true,
            Margin = new Thickness(0d, 0d, 14d, 0d)
        }, "AccessHeading"));

        // The badge is right-aligned in its Auto column and centred vertically in the 37-pixel
        // row.
        var channelBadge = Named(new Border
        {
            Background = new ImmutableSolidColorBrush(4282406722u),
            CornerRadius = new CornerRadius(3d, 3d, 3d, 3d),
            Padding = new Thickness(8d, 4d, 8d, 4d),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        }, "ChannelBadge");
        Grid.SetColumn(channelBadge, 1);
        channelBadge.Child = Named(new TextBlock
        {
            Text = "ONLINE TEST",
            FontSize = 10d,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(4293978575u)
        }, "ChannelText");
        headingRow.Children.Add(channelBadge);

        // The form starts at 320, 7 below the heading row. Its children stack in the order they
        // are added, so the order of the calls below is the display order.
        var loginPanel = new StackPanel
        {
            Margin = new Thickness(49d, 320d, 49d, 0d),
            VerticalAlignment = VerticalAlignment.Top
        };
        launcherSurface.Children.Add(loginPanel);

        loginPanel.Children.Add(Named(new BitmapLabel
        {
            Text = "Username",
            FontSize = 17d,
            Height = 22d,
            Margin = new Thickness(1d, 0d, 0d, 6d)
        }, "UsernameLabel"));

        // Both entries get their whole look from the entry-class styles.
        var usernameBox = Named(new TextBox { Classes = { "entry" } }, "UsernameBox");
        AutomationProperties.SetName(usernameBox, "Username");
        loginPanel.Children.Add(usernameBox);

        loginPanel.Children.Add(Named(new BitmapLabel
        {
            Text = "Password",
            FontSize = 17d,
            Height = 22d,
            Margin = new Thickness(1d, 8d, 0d, 6d)
        }, "PasswordLabel"));

        // PasswordChar masks only the characters shown on screen; Text still holds what was typed.
        var passwordBox = Named(new TextBox { Classes = { "entry" }, PasswordChar = '●' }, "PasswordBox");
        AutomationProperties.SetName(passwordBox, "Password");
        loginPanel.Children.Add(passwordBox);

        loginPanel.Children.Add(Named(new BitmapLabel
        {
            Text = "Game language",
            FontSize = 17d,
            Height = 22d,
            Margin = new Thickness(1d, 8d, 0d, 6d)
        }, "LanguageLabel"));

        // The picker fills the form's width and starts with no items in this method.
        var languagePicker = Named(new ComboBox
        {
            Classes = { "language" },
            Height = 43d,
            HorizontalAlignment = HorizontalAlignment.Stretch
        }, "LanguagePicker");
        AutomationProperties.SetName(languagePicker, "Language");
        languagePicker.SelectionChanged += window.SelectLanguage;
        // ItemTemplate shapes each item's content, while the ComboBoxItem style above supplies the
        // container row around it.
        languagePicker.ItemTemplate = new DataTemplate
        {
            Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&TemplateBuilders.LanguageName, serviceProvider)
        };
        loginPanel.Children.Add(languagePicker);

        // The star column gives the check box all leftover width. The two Auto columns hold the
        // repair and sign-out buttons, which take no width while IsVisible is false.
        var optionsRow = new Grid
        {
            Margin = new Thickness(1d, 10d, 0d, 0d),
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto")
        };
        loginPanel.Children.Add(optionsRow);

        var rememberBox = Named(new CheckBox
        {
            Classes = { "remember" },
            Content = "Remember me!",
            Height = 24d
        }, "RememberBox");
        // RememberChanged runs on every change to the box's checked state.
        rememberBox.IsCheckedChanged += window.RememberChanged;
        optionsRow.Children.Add(rememberBox);

        // Hidden at first, in column 1 of the options row.
        var repairButton = Named(new Button
        {
            Padding = new Thickness(5d, 1d, 5d, 1d),
            Content = "Repair",
            IsVisible = false
        }, "RepairButton");
        Grid.SetColumn(repairButton, 1);
        repairButton.Click += window.RepairClick;
        optionsRow.Children.Add(repairButton);

        // Also hidden at first, in column 2, to the right of the repair button.
        var signOutButton = Named(new Button
        {
            Padding = new Thickness(5d, 1d, 5d, 1d),
            Content = "Sign out",
            IsVisible = false
        }, "SignOutButton");
        Grid.SetColumn(signOutButton, 2);
        signOutButton.Click += window.SignOutClick;
        optionsRow.Children.Add(signOutButton);

        // The bar runs from 0 to 100 and starts empty because no Value is set.
        loginPanel.Children.Add(Named(new ProgressBar
        {
            Height = 12d,
            Margin = new Thickness(0d, 8d, 0d, 0d),
            Background = new ImmutableSolidColorBrush(4290230170u),
            Foreground = new ImmutableSolidColorBrush(4290023976u),
            Minimum = 0d,
            Maximum = 100d
        }, "UpdateProgress"));

        // The fixed height of 36 equals two 18-pixel lines, so a status message that wraps to a
        // second line does not push the rows below it.
        loginPanel.Children.Add(Named(new TextBlock
        {
            Text = "Enter your account details",
            Margin = new Thickness(1d, 8d, 1d, 0d),
            Foreground = new ImmutableSolidColorBrush(4281682745u),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14d,
            LineHeight = 18d,
            Height = 36d
        }, "StatusText"));

        // The transfer text starts empty but keeps its 17-pixel height, so that line's space stays
        // reserved and later text does not shift the layout.
        loginPanel.Children.Add(Named(new TextBlock
        {
            Text = "",
            Foreground = new ImmutableSolidColorBrush(4284180048u),
            FontSize = 12d,
            Height = 17d
        }, "TransferText"));

        // The main button sits outside the form panel at a fixed top margin, spanning 711 to 767
        // with 46 of side margin. Its position does not depend on how tall the form grows.
        var primaryButton = Named(new Button
        {
            Classes = { "launch" },
            Content = "SIGN IN",
            Height = 56d,
            Margin = new Thickness(46d, 711d, 46d, 0d),
            VerticalAlignment = VerticalAlignment.Top
        }, "PrimaryButton");
        primaryButton.Click += window.PrimaryClick;
        launcherSurface.Children.Add(primaryButton);

        // Cancel is hidden at first and sits centred just under the main button, at 771.
        var cancelButton = Named(new Button
        {
            Content = "Cancel",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0d, 771d, 0d, 0d),
            IsVisible = false
        }, "CancelButton");
        cancelButton.Click += window.CancelClick;
        launcherSurface.Children.Add(cancelButton);

        // The footer band spans 804 to 824, inside the 830 design height.
        var footer = new Grid
        {
            Margin = new Thickness(49d, 804d, 49d, 0d),
            Height = 20d,
            VerticalAlignment = VerticalAlignment.Top
        };
        launcherSurface.Children.Add(footer);

        footer.Children.Add(Named(new TextBlock
        {
            Text = "Launcher 1.1.3",
            Foreground = new ImmutableSolidColorBrush(4285034070u),
            FontSize = 11d
        }, "VersionText"));

        // Both footer texts share one cell. This one is right-aligned and capped at 240 wide, and
        // longer text is cut with an ellipsis so it does not run into the version text on the
        // left.
        footer.Children.Add(Named(new TextBlock
        {
            Text = "launcher.example",
            Foreground = new ImmutableSolidColorBrush(4285034070u),
            FontSize = 11d,
            HorizontalAlignment = HorizontalAlignment.Right,
            MaxWidth = 240d,
            TextTrimming = TextTrimming.CharacterEllipsis
        }, "EndpointText"));

        // The overlay is added to the root after the launcher surface, so it draws over the
        // launcher when visible; it starts hidden.
        var settingsOverlay = Named(new Grid { IsVisible = false }, "InstallationSettingsOverlay");
        mockupRoot.Children.Add(settingsOverlay);

        // The dimming backdrop uses margins of 4, 16, 4, 7. Because it has a background it is
        // hit-testable, so while the overlay shows, presses in its area stop here and do not reach
        // the launcher controls.
        settingsOverlay.Children.Add(new Border
        {
            Background = new ImmutableSolidColorBrush(1930041362u),
            CornerRadius = new CornerRadius(9d, 9d, 9d, 9d),
            Margin = new Thickness(4d, 16d, 4d, 7d)
        });

        // The panel is 432 wide, centred, and never taller than 640. The content card and the
        // header share its single cell.
        var settingsPanel = new Grid
        {
            Width = 432d,
            MaxHeight = 640d,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        settingsOverlay.Children.Add(settingsPanel);

        // The folder list is the scrolling content, and its 18-pixel side margins set the text
        // width inside the card.
        var foldersList = new StackPanel { Margin = new Thickness(18d, 16d, 18d, 19d) };
        // The card starts 53 from the panel top, and its top border thickness is zero. The 76-high
        // header is added after the card, so it paints over the card's top 23 pixels. Vertical
        // scrolling appears only when the list exceeds the height left under the 640 cap, and
        // horizontal scrolling is disabled so wrapped paths keep to the card's width.
        settingsPanel.Children.Add(new Border
        {
            Margin = new Thickness(9d, 53d, 9d, 0d),
            Background = new ImmutableSolidColorBrush(4293911752u),
            BorderBrush = new ImmutableSolidColorBrush(4289303394u),
            BorderThickness = new Thickness(1d, 0d, 1d, 1d),
            CornerRadius = new CornerRadius(0d, 0d, 11d, 11d),
            Effect = new DropShadowEffect
            {
                Color = Color.FromUInt32(4278785808u),
                BlurRadius = 24d,
                Opacity = 0.72,
                OffsetX = 0d,
                OffsetY = 5d
            },
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = foldersList
            }
        });

        // The section title uses its own dark foreground, since the inherited window foreground is
        // set for the dark launcher surface.
        foldersList.Children.Add(new TextBlock
        {
            Text = "Installation folders",
            FontSize = 13d,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(4283588937u),
            Margin = new Thickness(1d, 0d, 0d, 10d)
        });

        // Each project card pairs a left-aligned 136 by 45 logo with a boxed path. The automation
        // name labels the image.
        var gunmenLogo = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://ZalviTec.AvaloniaMockup/Assets/Projects/Gunmen.png"))),
            Width = 136d,
            Height = 45d,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        AutomationProperties.SetName(gunmenLogo, "Gunmen");

        // The path text is named but has no text here. Wrapping lets a long folder path break
        // across lines inside the card, and a monospace font family is requested for it.
        var gunmenInstallPath = Named(new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(4280563758u),
            FontFamily = new FontFamily("Consolas, monospace"),
            FontSize = 12d,
            TextWrapping = TextWrapping.Wrap
        }, "GunmenInstallPath");
        AutomationProperties.SetName(gunmenInstallPath, "Gunmen installation folder");

        // Each card is a two-layer grid. A 3-pixel accent strip sits 5 from the left, inset 8 at
        // top and bottom, under a content stack starting 17 from the left, so the content clears
        // the strip by 9 pixels.
        var gunmenCard = new Grid();
        gunmenCard.Children.Add(new Border
        {
            Width = 3d,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = new ImmutableSolidColorBrush(4284314183u),
            CornerRadius = new CornerRadius(3d, 3d, 3d, 3d),
            Margin = new Thickness(5d, 8d, 0d, 8d)
        });
        gunmenCard.Children.Add(new StackPanel
        {
            Margin = new Thickness(17d, 9d, 12d, 11d),
            Children =
            {
                gunmenLogo,
                new Border
                {
                    Background = new ImmutableSolidColorBrush(4293780686u),
                    BorderBrush = new ImmutableSolidColorBrush(4292463790u),
                    BorderThickness = new Thickness(1d, 1d, 1d, 1d),
                    CornerRadius = new CornerRadius(4d, 4d, 4d, 4d),
                    Margin = new Thickness(0d, 4d, 0d, 0d),
                    Padding = new Thickness(9d, 6d, 9d, 6d),
                    Child = gunmenInstallPath
                }
            }
        });
        // The 11-pixel bottom margin spaces the two cards; the second card has none, so no gap
        // trails the list.
        foldersList.Children.Add(new Border
        {
            Background = new ImmutableSolidColorBrush(4294635737u),
            BorderBrush = new ImmutableSolidColorBrush(4291805601u),
            BorderThickness = new Thickness(1d, 1d, 1d, 1d),
            CornerRadius = new CornerRadius(7d, 7d, 7d, 7d),
            Margin = new Thickness(0d, 0d, 0d, 11d),
            Child = gunmenCard
        });

        // The second card repeats the first card's structure, with its own logo and accent colour.
        var blazeMenLogo = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://ZalviTec.AvaloniaMockup/Assets/Projects/BlazeMen.png"))),
            Width = 136d,
            Height = 45d,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        AutomationProperties.SetName(blazeMenLogo, "BlazeMen");

        var blazeMenInstallPath = Named(new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(4280563758u),
            FontFamily = new FontFamily("Consolas, monospace"),
            FontSize = 12d,
            TextWrapping = TextWrapping.Wrap
        }, "BlazeMenInstallPath");
        AutomationProperties.SetName(blazeMenInstallPath, "BlazeMen installation folder");

        var blazeMenCard = new Grid();
        // The same 3-pixel accent strip as the first card, with a different colour.
        blazeMenCard.Children.Add(new Border
        {
            Width = 3d,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = new ImmutableSolidColorBrush(4289287729u),
            CornerRadius = new CornerRadius(3d, 3d, 3d, 3d),
            Margin = new Thickness(5d, 8d, 0d, 8d)
        });
        blazeMenCard.Children.Add(new StackPanel
        {
            Margin = new Thickness(17d, 9d, 12d, 11d),
            Children =
            {
                blazeMenLogo,
                new Border
                {
                    Background = new ImmutableSolidColorBrush(4293780686u),
                    BorderBrush = new ImmutableSolidColorBrush(4292463790u),
                    BorderThickness = new Thickness(1d, 1d, 1d, 1d),
                    CornerRadius = new CornerRadius(4d, 4d, 4d, 4d),
                    Margin = new Thickness(0d, 4d, 0d, 0d),
                    Padding = new Thickness(9d, 6d, 9d, 6d),
                    Child = blazeMenInstallPath
                }
            }
        });
        // Same frame as the first card but with a zero margin, which ends the list flush.
        foldersList.Children.Add(new Border
        {
            Background = new ImmutableSolidColorBrush(4294635737u),
            BorderBrush = new ImmutableSolidColorBrush(4291805601u),
            BorderThickness = new Thickness(1d, 1d, 1d, 1d),
            CornerRadius = new CornerRadius(7d, 7d, 7d, 7d),
            Margin = new Thickness(0d, 0d, 0d, 0d),
            Child = blazeMenCard
        });

        // The header band is 76 high at the top of the panel. It is added after the card, which
        // places it above the card's top edge.
        var settingsHeader = new Grid
        {
            Height = 76d,
            VerticalAlignment = VerticalAlignment.Top
        };
        settingsPanel.Children.Add(settingsHeader);

        // The band image stretches to fill the header and ignores hit tests, so the close button
        // above it receives the clicks.
        settingsHeader.Children.Add(new SettingsBandImage { Stretch = Stretch.Fill, IsHitTestVisible = false });

        // DockPanel order matters here: the close button docks right, the icon docks left, and the
        // title added last fills what remains.
        var settingsTitleBar = new DockPanel { Margin = new Thickness(26d, 5d, 22d, 18d) };
        settingsHeader.Children.Add(settingsTitleBar);

        // Like the main settings button, this close button turns focus back on and sets its own
        // background over the window style's.
        var settingsCloseButton = Named(new Button
        {
            Classes = { "window" },
            Focusable = true,
            Background = new ImmutableSolidColorBrush(1446398778u),
            Content = new Path
            {
                Data = Geometry.Parse("M 0 0 L 9 9 M 9 0 L 0 9"),
                Stroke = new ImmutableSolidColorBrush(4294965470u),
                StrokeThickness = 1.8
            }
        }, "SettingsCloseButton");
        DockPanel.SetDock(settingsCloseButton, Dock.Right);
        ToolTip.SetTip(settingsCloseButton, "Close settings");
        AutomationProperties.SetName(settingsCloseButton, "Close settings");
        // CloseInstallationSettings is the only handler wired inside the overlay.
        settingsCloseButton.Click += window.CloseInstallationSettings;
        settingsTitleBar.Children.Add(settingsCloseButton);

        // The same gear geometry as the settings button, drawn at 18 pixels with its own fill and
        // 10 pixels of space before the title.
        var settingsIcon = new Path
        {
            Data = Geometry.Parse("M 8,1 L 12,1 12.8,3.7 14.6,4.7 17.2,4.1 19.2,7.6 17.4,9.6 17.4,11.5 19.2,13.5 17.2,17 14.6,16.4 12.8,17.4 12,20 8,20 7.2,17.4 5.4,16.4 2.8,17 0.8,13.5 2.6,11.5 2.6,9.6 0.8,7.6 2.8,4.1 5.4,4.7 7.2,3.7 Z M 10,7 A 3.5,3.5 0 1 0 10,14 A 3.5,3.5 0 1 0 10,7 Z"),
            Fill = new ImmutableSolidColorBrush(4293117309u),
            Width = 18d,
            Height = 18d,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0d, 0d, 10d, 0d)
        };
        DockPanel.SetDock(settingsIcon, Dock.Left);
        settingsTitleBar.Children.Add(settingsIcon);

        settingsTitleBar.Children.Add(new BitmapLabel
        {
            Text = "Settings",
            FontSize = 25d,
            VerticalAlignment = VerticalAlignment.Center
        });

        // The scope is attached to the window and then completed, which ends registration. Every
        // Named call above has to run before this point.
        NameScope.SetNameScope(window, nameScope);
        nameScope.Complete();
    }
    /// <summary>
    /// The builders the deferred template factory calls each time a template is applied. Every
    /// name they register goes into the name scope the factory hands them, which becomes the
    /// template's own scope.
    /// </summary>
    private static class TemplateBuilders
    {
        /// <summary>
        /// One immutable brush reused by all template instances, so no instance can change it for
        /// the others. It has the same value as the window buttons' foreground.
        /// </summary>
        private static readonly IBrush Cream = new ImmutableSolidColorBrush(4294965470u);

        /// <summary>
        /// The factory's provider must supply an INameScope. Without one, the cast yields null and
        /// the first Register call throws a NullReferenceException.
        /// </summary>
        private static INameScope Scope(IServiceProvider serviceProvider)
            => (INameScope)serviceProvider.GetService(typeof(INameScope))!;

        /// <summary>
        /// Follows the window-level helper's pattern but registers into the template's scope, where
        /// style selectors that use Template() and a name look for parts.
        /// </summary>
        private static T Named<T>(IServiceProvider serviceProvider, T element, string name) where T : StyledElement
        {
            element.Name = name;
            Scope(serviceProvider).Register(name, element);
            return element;
        }

        /// <summary>
        /// Content is template-bound at template priority, so the presenter shows whatever the
        /// templated control holds as Content, such as a caption string or a project image, and
        /// follows later changes to it.
        /// </summary>
        private static ContentPresenter Presenter()
        {
            var presenter = new ContentPresenter
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty), BindingPriority.Template);
            return presenter;
        }

        /// <summary>
        /// Moves the names a code-built template registered in its own scope into the factory's.
        /// </summary>
        private static Control Adopt(TemplateResult<Control>? template, IServiceProvider serviceProvider, params string[] names)
        {
            // The built template must be non-null and must contain every listed name; the
            // null-forgiving operators add no check. Only the listed names carry over into the
            // factory's scope.
            foreach (var name in names)
                Scope(serviceProvider).Register(name, template!.NameScope.Find(name)!);
            // Only the root control is returned, and the built template's own scope is not used
            // after its names are copied.
            return template!.Result;
        }

        // Window buttons: the rounded face takes the button's background.
        public static object WindowButton(IServiceProvider serviceProvider)
        {
            // The rounded face follows the button's Background through a template binding, which
            // is how the hover colour appears. No part is named, because no style reaches inside
            // this template.
            var face = new Border { CornerRadius = new CornerRadius(4d), Child = Presenter() };
            face.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty), BindingPriority.Template);
            return face;
        }

        // Project radio buttons: the checked styles recolour ProjectFace, so its own values keep
        // template priority.
        public static object ProjectButton(IServiceProvider serviceProvider)
        {
            // ProjectFace is registered in the template scope, where the checked, blaze and
            // focus-visible selectors look for it.
            var face = Named(serviceProvider, new Border
            {
                BorderThickness = new Thickness(2d),
                CornerRadius = new CornerRadius(6d),
                Child = Presenter()
            }, "ProjectFace");
            // A transparent brush at template priority keeps the 2-pixel border present at all
            // times, so checking changes only colours, never size, and the styles can still
            // replace the brush.
            face.SetValue(Border.BorderBrushProperty, new ImmutableSolidColorBrush(Colors.Transparent), BindingPriority.Template);
            // The background follows the radio button's own Background, which the project style
            // sets to transparent.
            face.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty), BindingPriority.Template);
            return face;
        }

        // The launch button: a large caption on the button's background.
        public static object LaunchButton(IServiceProvider serviceProvider)
        {
            // The caption presenter gets a 22-point bold cream font as local values, and text
            // content such as the button's caption string renders with them.
            var caption = Presenter();
            caption.FontSize = 22d;
            caption.FontWeight = FontWeight.Bold;
            caption.Foreground = Cream;
            var face = new Border
            {
                CornerRadius = new CornerRadius(6d),
                BorderBrush = new ImmutableSolidColorBrush(4286194451u),
                BorderThickness = new Thickness(1d),
                Child = caption
            };
            // The face background follows the button's Background, so the idle, hover and pressed
            // styles each show through it.
            face.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty), BindingPriority.Template);
            return face;
        }

        // The remember check box: CheckFace holds the CheckMark, which only the checked style
        // shows.
        public static object RememberCheckBox(IServiceProvider serviceProvider)
        {
            // The tick is drawn inside the 20 by 20 face.
            var mark = Named(serviceProvider, new Path
            {
                Data = Geometry.Parse("M 3 9 L 7 13 L 15 4"),
                Stroke = Cream,
                StrokeThickness = 2.2
            }, "CheckMark");
            // The tick is hidden at template priority so the checked style's true value can
            // override it; a local value here would outrank that style and keep the tick hidden.
            mark.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);
            // CheckFace is registered so the hover and focus-visible styles can reach its border.
            var face = Named(serviceProvider, new Border
            {
                Width = 20d,
                Height = 20d,
                Background = new ImmutableSolidColorBrush(4280564529u),
                BorderThickness = new Thickness(1d),
                CornerRadius = new CornerRadius(3d),
                VerticalAlignment = VerticalAlignment.Center,
                Child = mark
            }, "CheckFace");
            // The default border brush, set again at template priority, is the value those styles
            // replace.
            face.SetValue(Border.BorderBrushProperty, new ImmutableSolidColorBrush(4286481758u), BindingPriority.Template);
            // The caption sits in column 1, left-aligned, 8 pixels from the box and at 14 points.
            var caption = Presenter();
            caption.HorizontalAlignment = HorizontalAlignment.Left;
            caption.Margin = new Thickness(8d, 0d, 0d, 0d);
            caption.FontSize = 14d;
            Grid.SetColumn(caption, 1);
            // A transparent background lets a click anywhere on the row toggle the box.
            return new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Background = new ImmutableSolidColorBrush(Colors.Transparent),
                Children = { face, caption }
            };
        }

        /// <summary>
        /// Builds a combo box template with a null argument, then re-registers its PART_ content
        /// presenter, items presenter and popup in the factory scope. The ComboBox looks up its
        /// parts there when the template is applied.
        /// </summary>
        public static object LanguageComboBox(IServiceProvider serviceProvider)
            => Adopt(ComboBoxTemplate.Build(null!), serviceProvider,
                "PART_ContentPresenter", "PART_ItemsPresenter", "PART_Popup");

        /// <summary>
        /// Only Row is carried over, because it is the part the hover and selected item styles
        /// target.
        /// </summary>
        public static object LanguageRow(IServiceProvider serviceProvider)
            => Adopt(RowTemplate.Build(null!), serviceProvider, "Row");

        /// <summary>
        /// The item content template needs no adopted names, so its result is returned directly.
        /// </summary>
        public static object LanguageName(IServiceProvider serviceProvider)
            => NameLabelTemplate.Build(null)!;
    }
}
