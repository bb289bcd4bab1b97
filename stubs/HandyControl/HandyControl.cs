// 替身：代替 HandyControl 的 NotifyIcon（托盘图标）与 TimePicker（时间选择）；只有服务管理器用到的属性和事件，不显示真正的托盘和时钟
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]

namespace HandyControl.Controls
{
    /// <summary>
    /// Unlike HandyControl, shows no tray icon, so nothing raises Click.
    /// </summary>
    public class NotifyIcon : FrameworkElement
    {
        public static readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent(nameof(Click), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(NotifyIcon));

        public event RoutedEventHandler Click
        {
            add => AddHandler(ClickEvent, value);
            remove => RemoveHandler(ClickEvent, value);
        }
    }

    /// <summary>
    /// Unlike HandyControl, has no clock popup, so nothing raises ClockClosed.
    /// </summary>
    public class TimePicker : Control
    {
        public static readonly DependencyProperty SelectedTimeProperty = DependencyProperty.Register(nameof(SelectedTime), typeof(DateTime?), typeof(TimePicker));

        public static readonly RoutedEvent ClockClosedEvent = EventManager.RegisterRoutedEvent(nameof(ClockClosed), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TimePicker));

        public DateTime? SelectedTime
        {
            get => (DateTime?)GetValue(SelectedTimeProperty);
            set => SetValue(SelectedTimeProperty, value);
        }

        public event RoutedEventHandler ClockClosed
        {
            add => AddHandler(ClockClosedEvent, value);
            remove => RemoveHandler(ClockClosedEvent, value);
        }
    }
}
