using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace UsageWidget {
    public partial class WidgetWindow : LocalizedWindow {
        /// <summary>
        /// Colours are named by their light-theme hex; WidgetPalette maps them for the dark theme
        /// and updates the shared brushes in place when the theme changes.
        /// </summary>
        internal static SolidColorBrush BrushOf(string lightHex) { return WidgetPalette.Brush(lightHex); }

        /// <summary>
        /// Main text colour.
        /// </summary>
        internal static Brush Fore { get { return BrushOf("#252827"); } }

        /// <summary>
        /// Secondary text and glyph colour.
        /// </summary>
        internal static Brush Muted { get { return BrushOf("#647070"); } }

        internal static TextBlock T(string text, double size, string color) { return T(text, size, color, FontWeights.Normal, null); }

        /// <summary>
        /// Wrapping interface text in a palette colour. The text is assigned untranslated; the
        /// localized block shows it in the current language and follows later language changes.
        /// </summary>
        internal static TextBlock T(string text, double size, string color, FontWeight weight, Thickness? margin = null) {
            return new LocalizedTextBlock {
                Text = text,
                FontSize = size,
                Foreground = BrushOf(color),
                FontWeight = weight,
                TextWrapping = TextWrapping.Wrap,
                Margin = margin ?? new Thickness(0)
            };
        }

        private TextBlock DashboardText(string text, double size, string color) { return DashboardText(text, size, color, FontWeights.Normal, null); }

        /// <summary>
        /// Dashboard text: the same block as T with a fixed line height of 1.45 times the font
        /// size, so wrapped paragraphs and the numbers beside them keep an even rhythm.
        /// </summary>
        private TextBlock DashboardText(string text, double size, string color, FontWeight weight, Thickness? margin = null) {
            var block = T(text, size, color, weight, margin);
            block.LineHeight = Math.Ceiling(size * 1.45);
            block.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            return block;
        }

        /// <summary>
        /// Text of the connection screens and the guide. Lines are spaced at 1.4 times the font
        /// size; the many small explanations there stay readable when they wrap.
        /// </summary>
        private TextBlock ConnectionText(string text, double size, string color, FontWeight weight, Thickness? margin = null) {
            var block = T(text, size, color, weight, margin);
            block.LineHeight = Math.Ceiling(size * 1.4);
            block.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            return block;
        }

        /// <summary>
        /// One line of the compact analysis shown beside a widget row. The text arrives already
        /// translated, so the block is a plain one that does not translate it again.
        /// </summary>
        private static TextBlock CompactDetailText(string text, bool heading) {
            double size = heading ? 13 : 12;
            return new TextBlock {
                Text = text,
                FontSize = size,
                FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = heading ? Fore : Muted,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = Math.Ceiling(size * 1.4),
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                Margin = new Thickness(0, heading ? 0 : 5, 0, 0)
            };
        }

        /// <summary>
        /// A square glyph button of the widget header (Segoe MDL2 Assets). The glyph is the
        /// content, which callers compare and swap; the name is its tooltip and accessible name.
        /// </summary>
        private Button ToolButton(string glyph, string name, Action click) {
            var button = new Button { Content = glyph, Style = (Style)Resources["WidgetToolButton"] };
            AutomationProperties.SetName(button, L.Text(name));
            ToolTip tip = NewPresentationTooltip();
            tip.Content = new LocalizedTextBlock { Text = name };
            button.ToolTip = tip;
            if (click != null) button.Click += delegate { click(); };
            return button;
        }

        /// <summary>
        /// The dashboard's actions are the management dialogs' buttons.
        /// </summary>
        private Button DashboardAction(string label, Action click, bool primary) { return ManagementAction(label, click, primary); }

        static ResourceDictionary widgetStyles;

        /// <summary>
        /// The styles the widget and its windows read from their resources: the service toggles,
        /// the compact bar's buttons, the header's tool buttons and implicit styles for combo boxes,
        /// text boxes and check boxes. Every hex colour becomes a palette brush, so all of them
        /// follow the theme. One parsed dictionary is shared by every window.
        /// </summary>
        internal static ResourceDictionary WidgetStyles() {
            if (widgetStyles != null) return widgetStyles;
            widgetStyles = WidgetPalette.ParseResources(@"
<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
    <Style x:Key='WidgetServiceToggle' TargetType='Button'>
        <Setter Property='Background' Value='Transparent'/><Setter Property='BorderBrush' Value='Transparent'/><Setter Property='BorderThickness' Value='0'/>
        <Setter Property='Foreground' Value='#252827'/><Setter Property='Padding' Value='0'/><Setter Property='Cursor' Value='Hand'/>
        <Setter Property='HorizontalContentAlignment' Value='Stretch'/><Setter Property='VerticalContentAlignment' Value='Center'/>
        <Setter Property='FocusVisualStyle' Value='{x:Null}'/>
        <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>
            <Grid SnapsToDevicePixels='True'>
                <Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='4'/>
                <Border x:Name='Hover' Background='#2448F5' CornerRadius='4' Opacity='0'/>
                <Border x:Name='Focus' BorderBrush='#2448F5' BorderThickness='1.5' CornerRadius='4' Visibility='Collapsed'/>
                <ContentPresenter Margin='{TemplateBinding Padding}' HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='{TemplateBinding VerticalContentAlignment}' RecognizesAccessKey='False'/>
            </Grid>
            <ControlTemplate.Triggers>
                <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Hover' Property='Opacity' Value='0.06'/></Trigger>
                <Trigger Property='IsPressed' Value='True'><Setter TargetName='Hover' Property='Opacity' Value='0.12'/></Trigger>
                <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Focus' Property='Visibility' Value='Visible'/></Trigger>
                <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.5'/></Trigger>
            </ControlTemplate.Triggers>
        </ControlTemplate></Setter.Value></Setter>
    </Style>
    <Style x:Key='WidgetCompactService' TargetType='Button' BasedOn='{StaticResource WidgetServiceToggle}'>
        <Setter Property='HorizontalContentAlignment' Value='Left'/>
    </Style>
    <Style x:Key='WidgetToolButton' TargetType='Button' BasedOn='{StaticResource WidgetServiceToggle}'>
        <Setter Property='Width' Value='30'/><Setter Property='Height' Value='30'/><Setter Property='Margin' Value='2,0,0,0'/>
        <Setter Property='HorizontalContentAlignment' Value='Center'/><Setter Property='Foreground' Value='#647070'/>
        <Setter Property='FontFamily' Value='Segoe MDL2 Assets'/><Setter Property='FontSize' Value='14'/>
    </Style>
    <Style x:Key='WidgetCompactAction' TargetType='Button' BasedOn='{StaticResource WidgetToolButton}'>
        <Setter Property='Height' Value='32'/><Setter Property='Margin' Value='0'/><Setter Property='FontSize' Value='12'/>
    </Style>
    <Style TargetType='ComboBoxItem'>
        <Setter Property='Foreground' Value='#252827'/><Setter Property='Padding' Value='10,7'/>
        <Setter Property='HorizontalContentAlignment' Value='Stretch'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/>
        <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ComboBoxItem'>
            <Border x:Name='Surface' Background='Transparent' Padding='{TemplateBinding Padding}' SnapsToDevicePixels='True'>
                <ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center'/>
            </Border>
            <ControlTemplate.Triggers>
                <Trigger Property='IsHighlighted' Value='True'><Setter TargetName='Surface' Property='Background' Value='#F2F3EF'/></Trigger>
                <Trigger Property='IsSelected' Value='True'><Setter TargetName='Surface' Property='Background' Value='#E9EDFF'/></Trigger>
                <Trigger Property='IsEnabled' Value='False'><Setter Property='Foreground' Value='#9FABB2'/></Trigger>
            </ControlTemplate.Triggers>
        </ControlTemplate></Setter.Value></Setter>
    </Style>
    <Style TargetType='ComboBox'>
        <Setter Property='Foreground' Value='#252827'/><Setter Property='Background' Value='#FFFFFF'/>
        <Setter Property='BorderBrush' Value='#C8CECF'/><Setter Property='BorderThickness' Value='1'/>
        <Setter Property='Padding' Value='10,6,30,6'/><Setter Property='MinHeight' Value='34'/><Setter Property='VerticalContentAlignment' Value='Center'/>
        <Setter Property='ScrollViewer.HorizontalScrollBarVisibility' Value='Disabled'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/>
        <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ComboBox'>
            <Grid SnapsToDevicePixels='True'>
                <Border x:Name='Surface' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='4'/>
                <ContentPresenter Margin='{TemplateBinding Padding}' IsHitTestVisible='False' HorizontalAlignment='Left' VerticalAlignment='{TemplateBinding VerticalContentAlignment}'
                    Content='{TemplateBinding SelectionBoxItem}' ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}' ContentTemplateSelector='{TemplateBinding ItemTemplateSelector}' ContentStringFormat='{TemplateBinding SelectionBoxItemStringFormat}'/>
                <Path Data='M 0,0 L 4,4 L 8,0' Stroke='#647070' StrokeThickness='1.4' HorizontalAlignment='Right' VerticalAlignment='Center' Margin='0,0,12,0' IsHitTestVisible='False'/>
                <ToggleButton Focusable='False' ClickMode='Press' IsChecked='{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}'>
                    <ToggleButton.Template><ControlTemplate TargetType='ToggleButton'><Border Background='Transparent'/></ControlTemplate></ToggleButton.Template>
                </ToggleButton>
                <Popup x:Name='PART_Popup' AllowsTransparency='True' Placement='Bottom' Focusable='False' IsOpen='{Binding IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent}}'>
                    <Border Background='#FFFFFF' BorderBrush='#C8CECF' BorderThickness='1' CornerRadius='4' Margin='0,2,0,0'
                        MinWidth='{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}' MaxHeight='{TemplateBinding MaxDropDownHeight}'>
                        <ScrollViewer Padding='0,3'><ItemsPresenter KeyboardNavigation.DirectionalNavigation='Contained'/></ScrollViewer>
                    </Border>
                </Popup>
            </Grid>
            <ControlTemplate.Triggers>
                <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Surface' Property='BorderBrush' Value='#ADB7B9'/></Trigger>
                <Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter TargetName='Surface' Property='BorderBrush' Value='#2448F5'/></Trigger>
                <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.55'/></Trigger>
            </ControlTemplate.Triggers>
        </ControlTemplate></Setter.Value></Setter>
    </Style>
    <Style TargetType='TextBox'>
        <Setter Property='Foreground' Value='#252827'/><Setter Property='Background' Value='#FFFFFF'/><Setter Property='BorderBrush' Value='#C8CECF'/>
        <Setter Property='CaretBrush' Value='#252827'/><Setter Property='Padding' Value='6,4'/><Setter Property='VerticalContentAlignment' Value='Center'/>
    </Style>
    <Style TargetType='PasswordBox'>
        <Setter Property='Foreground' Value='#252827'/><Setter Property='Background' Value='#FFFFFF'/><Setter Property='BorderBrush' Value='#C8CECF'/>
        <Setter Property='CaretBrush' Value='#252827'/><Setter Property='Padding' Value='6,4'/><Setter Property='VerticalContentAlignment' Value='Center'/>
    </Style>
    <Style TargetType='CheckBox'>
        <Setter Property='Foreground' Value='#252827'/>
    </Style>
</ResourceDictionary>");
            return widgetStyles;
        }

        /// <summary>
        /// The widget's own resources; Localized* controls get the same implicit styles as their
        /// stock types through UiL.
        /// </summary>
        private void InitializeWidgetResources() {
            Resources.MergedDictionaries.Add(WidgetStyles());
            UiL.AddStyles(Resources);
        }

        /// <summary>
        /// An entry of the compact service selector: the service id as value, its display name and
        /// icon for ServiceIcons.ChoiceTemplate.
        /// </summary>
        public sealed class ServiceChoice {
            public ServiceChoice(string id, string name) { Value = id; Name = name; }
            public string Value { get; private set; }
            public string Name { get; private set; }
            public ImageSource Icon { get { return ServiceIcons.Get(Value); } }
            /// <summary>
            /// Used by text search, screen readers and ChoiceTemplate's name.
            /// </summary>
            public override string ToString() { return L.Text(Name); }
        }

        /// <summary>
        /// Service icons drawn in code: a rounded tile in the service's colour with a simple mark.
        /// Each id is drawn once and the frozen image is shared.
        /// </summary>
        internal static class ServiceIcons {
            static readonly Dictionary<string, ImageSource> Drawn = new Dictionary<string, ImageSource>(StringComparer.Ordinal);

            internal static ImageSource Get(string id) {
                id = id ?? "";
                ImageSource icon;
                if (!Drawn.TryGetValue(id, out icon)) {
                    icon = Draw(id);
                    Drawn[id] = icon;
                }
                return icon;
            }

            /// <summary>
            /// Icon and name of a ServiceChoice, for selectors that list services.
            /// </summary>
            internal static DataTemplate ChoiceTemplate() {
                var row = new FrameworkElementFactory(typeof(StackPanel));
                row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
                var icon = new FrameworkElementFactory(typeof(Image));
                icon.SetBinding(Image.SourceProperty, new Binding("Icon"));
                icon.SetValue(FrameworkElement.WidthProperty, 16.0);
                icon.SetValue(FrameworkElement.HeightProperty, 16.0);
                icon.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
                icon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                row.AppendChild(icon);
                // A factory creates only types with a public constructor, so a plain block shows
                // the choice itself, whose ToString is the translated name.
                var name = new FrameworkElementFactory(typeof(TextBlock));
                name.SetBinding(TextBlock.TextProperty, new Binding());
                name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
                name.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                row.AppendChild(name);
                return new DataTemplate(typeof(ServiceChoice)) { VisualTree = row };
            }

            /// <summary>
            /// Tile colour and mark for each service on a 16 by 16 grid; filled marks are drawn in
            /// the mark colour, stroked ones with a 1.6 pen of the same colour.
            /// </summary>
            static ImageSource Draw(string id) {
                string tile, mark, fill = null, stroke = null;
                switch (id) {
                    case "codex": tile = "#111111"; mark = "#FFFFFF"; stroke = "M 4.5,5 L 7.5,8 L 4.5,11 M 9,11.2 L 12,11.2"; break;
                    case "eleven": tile = "#000000"; mark = "#FFFFFF"; fill = "M 5.5,3.5 H 7.3 V 12.5 H 5.5 Z M 8.7,3.5 H 10.5 V 12.5 H 8.7 Z"; break;
                    case "openai": tile = "#10A37F"; mark = "#FFFFFF"; stroke = "M 8,3.2 L 12.2,5.6 L 12.2,10.4 L 8,12.8 L 3.8,10.4 L 3.8,5.6 Z"; break;
                    case "claude": tile = "#D97757"; mark = "#FFFFFF"; stroke = "M 8,3 L 8,13 M 3.7,5.5 L 12.3,10.5 M 3.7,10.5 L 12.3,5.5"; break;
                    case "gemini": tile = "#4285F4"; mark = "#FFFFFF"; fill = "M 8,2.5 C 8.5,5.7 10.3,7.5 13.5,8 C 10.3,8.5 8.5,10.3 8,13.5 C 7.5,10.3 5.7,8.5 2.5,8 C 5.7,7.5 7.5,5.7 8,2.5 Z"; break;
                    case "cursor": tile = "#1B1B1B"; mark = "#FFFFFF"; fill = "M 5,3 L 12,8.6 L 8.7,9.2 L 10.6,12.9 L 9.2,13.6 L 7.3,9.9 L 5,12.2 Z"; break;
                    case "higgsfield": tile = "#D7F25C"; mark = "#111111"; stroke = "M 5,4 L 5,12 M 11,4 L 11,12 M 5,8 L 11,8"; break;
                    case "higgsfield-api": tile = "#D7F25C"; mark = "#111111"; stroke = "M 6.2,4 C 4.6,4 5.2,7.4 3.8,8 C 5.2,8.6 4.6,12 6.2,12 M 9.8,4 C 11.4,4 10.8,7.4 12.2,8 C 10.8,8.6 11.4,12 9.8,12"; break;
                    default: tile = "#7E8983"; mark = "#FFFFFF"; fill = "M 6,8 A 2,2 0 1 1 10,8 A 2,2 0 1 1 6,8 Z"; break;
                }
                var markBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(mark));
                var group = new DrawingGroup();
                group.Children.Add(new GeometryDrawing(new SolidColorBrush((Color)ColorConverter.ConvertFromString(tile)), null, new RectangleGeometry(new Rect(0, 0, 16, 16), 3.5, 3.5)));
                if (fill != null) group.Children.Add(new GeometryDrawing(markBrush, null, Geometry.Parse(fill)));
                if (stroke != null) group.Children.Add(new GeometryDrawing(null, new Pen(markBrush, 1.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, Geometry.Parse(stroke)));
                var image = new DrawingImage(group);
                image.Freeze();
                return image;
            }
        }
    }
}
