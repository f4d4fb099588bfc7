// Stand-in for MaterialDesignThemes.Wpf's PackIcon (the control and its PackIconKind names). Only what
// IXVONOR.WPF's views use: PackIcon.Kind and the icon names the code and its menus name. No icon
// shapes are drawn: a PackIcon keeps its size and stays blank.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    /// <summary>Simge yeri; hangi simgenin gösterileceği Kind'da tutulur.</summary>
    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon), new PropertyMetadata(default(PackIconKind)));

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }
    }

    /// <summary>Kodda ve menülerde adı geçen simgeler.</summary>
    public enum PackIconKind
    {
        Account,
        AccountOutline,
        ArrowDownBold,
        ArrowUpBold,
        Barcode,
        Basket,
        Calendar,
        CalendarMonth,
        CalendarMultiple,
        CalendarRange,
        CalendarStar,
        CalendarToday,
        CalendarWeek,
        Car,
        CarOutline,
        CartPlus,
        ChartBar,
        ChartBoxOutline,
        ChartLine,
        CheckCircle,
        ClipboardList,
        ClipboardListOutline,
        ClipboardTextClockOutline,
        Clock,
        ClockOutline,
        Cog,
        DatabaseImport,
        Delete,
        DeleteForeverOutline,
        Factory,
        FileChart,
        FileEdit,
        FileMultiple,
        FilePlus,
        FilePlusOutline,
        FilterCog,
        FilterVariant,
        FilterVariantPlus,
        FormatListBulleted,
        Home,
        InformationOutline,
        KeyboardReturn,
        Link,
        Map,
        MapMarker,
        PackageVariant,
        PackageVariantClosed,
        PackageVariantClosedPlus,
        PackageVariantClosedRemove,
        Palette,
        PlayCircle,
        PlusCircle,
        Robot,
        Settings,
        Shape,
        ShieldAccount,
        Snowflake,
        SnowflakeCheck,
        SnowflakeVariant,
        Star,
        Tablet,
        Tag,
        TransferRight,
        Truck,
        TruckCheckOutline,
        TruckOutline,
        Tune,
        Warning,
    }
}
