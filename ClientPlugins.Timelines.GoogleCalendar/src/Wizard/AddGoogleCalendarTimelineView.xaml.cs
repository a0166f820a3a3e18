/*
 * Code-behind whose constructor only builds the view's XAML-defined content through
 * InitializeComponent.
 */
using System.Windows.Controls;
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

public partial class AddGoogleCalendarTimelineView : ViewControl
{
    public AddGoogleCalendarTimelineView()
    {
        InitializeComponent();
    }
}
