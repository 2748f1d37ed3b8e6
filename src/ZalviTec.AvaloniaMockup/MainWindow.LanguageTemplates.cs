/*
 * Builds three shared templates for the window's lists. One is a control template for ComboBox: a
 * bordered box shows the selected item beside a drawn arrow, and a light-dismiss popup below it
 * holds the scrollable item list. The second is a row template that wraps a templated control's
 * content in a Border named "Row". The third is a data template that shows an item's Name in a
 * BitmapLabel. Each template builds new controls every time it is applied.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ZalviTec.App;

namespace ZalviTec.AvaloniaMockup;

public sealed partial class MainWindow
{
    /// <summary>
    /// The closed box is a two-column grid: the selected item on the left and the arrow on the
    /// right. Both the box and the popup sit in a root grid.
    /// </summary>
    private static readonly IControlTemplate ComboBoxTemplate = new FuncControlTemplate<ComboBox>((_, scope) =>
    {
        var contentPresenter = new ContentPresenter
        {
            Name = "PART_ContentPresenter",
            Margin = new Thickness(13, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Registering the presenter under its PART_ name in the template scope lets the templated
        // ComboBox find it by name.
        scope.Register("PART_ContentPresenter", contentPresenter);
        // Binding to SelectionBoxItem makes the closed box show the current selection. It is drawn
        // with the same ItemTemplate as the list entries, so the box and the list look alike.
        contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ComboBox.SelectionBoxItemProperty), BindingPriority.Template);
        contentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ItemsControl.ItemTemplateProperty), BindingPriority.Template);

        // The path is a downward chevron 16 wide and 7 tall, running (0,0) to (8,7) to (16,0).
        var arrow = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M 0 0 L 8 7 L 16 0"),
            Stroke = new ImmutableSolidColorBrush(4293444956u),
            StrokeThickness = 2,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(arrow, 1);

        // The presenter takes whatever width the 42-pixel arrow column leaves. For example, a
        // 200-wide box gives the presenter 158.
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("*,42") };
        content.Children.Add(contentPresenter);
        content.Children.Add(arrow);

        var box = new Border
        {
            Background = new ImmutableSolidColorBrush(4280564529u),
            BorderBrush = new ImmutableSolidColorBrush(4286481758u),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Child = content,
        };

        var itemsPresenter = new ItemsPresenter { Name = "PART_ItemsPresenter" };
        scope.Register("PART_ItemsPresenter", itemsPresenter);
        // Binding ItemsPanel passes through any panel set on the ComboBox, so the list does not
        // fall back to a default panel.
        itemsPresenter.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty), BindingPriority.Template);

        // IsLightDismissEnabled closes the popup on an outside click. The ScrollViewer caps the
        // list at 300 high and scrolls anything longer.
        var popup = new Popup
        {
            Name = "PART_Popup",
            Placement = PlacementMode.Bottom,
            IsLightDismissEnabled = true,
            Child = new Border
            {
                Background = new ImmutableSolidColorBrush(4280564529u),
                BorderBrush = new ImmutableSolidColorBrush(4287337839u),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(2),
                Child = new ScrollViewer
                {
                    MaxHeight = 300,
                    Content = itemsPresenter,
                },
            },
        };
        scope.Register("PART_Popup", popup);
        // The binding is TwoWay, so a light-dismiss close writes IsDropDownOpen back to false.
        // Setting IsDropDownOpen to true in turn opens the popup.
        popup.Bind(Popup.IsOpenProperty, new TemplateBinding(ComboBox.IsDropDownOpenProperty) { Mode = BindingMode.TwoWay }, BindingPriority.Template);
        // This normal-priority binding reads the ComboBox's rendered width, so the drop-down list
        // is never narrower than the box above it.
        popup.Bind(Layoutable.MinWidthProperty, new Binding("Bounds.Width")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
        });

        var root = new Grid();
        root.Children.Add(box);
        root.Children.Add(popup);
        return root;
    });

    /// <summary>
    /// The Border's Padding comes from the templated control's Padding, so rows are spaced by the
    /// control and not by the template.
    /// </summary>
    private static readonly IControlTemplate RowTemplate = new FuncControlTemplate((_, scope) =>
    {
        var contentPresenter = new ContentPresenter();
        contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty), BindingPriority.Template);
        contentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty), BindingPriority.Template);

        var row = new Border
        {
            Name = "Row",
            Child = contentPresenter,
        };
        // At template priority, so the hover and selected styles can restyle it.
        row.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent), BindingPriority.Template);
        // Registering the name makes the Border reachable by the name "Row" from the template
        // scope, which the hover and selected styles can use.
        scope.Register("Row", row);
        row.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty), BindingPriority.Template);
        return row;
    });

    /// <summary>
    /// Works for any item type. The label binds to a property called Name on the item it shows, at
    /// a fixed height of 28.
    /// </summary>
    private static readonly IDataTemplate NameLabelTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var label = new BitmapLabel { FontSize = 20, Height = 28 };
        label.Bind(BitmapLabel.TextProperty, new Binding("Name"));
        return label;
    });
}
