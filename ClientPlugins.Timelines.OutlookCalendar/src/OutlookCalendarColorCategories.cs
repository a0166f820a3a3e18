/*
 * Holds calendar category colour numbers as compile-time constants with no state or logic, so
 * callers compare, switch on or store these integers directly.
 */
namespace ClientPlugins.Timelines.OutlookCalendar;

/// <summary>
/// Category colour numbers: Outlook's documented category colour values where the name matches
/// one, and distinct values, outside Outlook's range, for the others.
/// </summary>
public static class OutlookCalendarColorCategories
{
    public const int olRed = 1;
    public const int olOrange = 2;
    public const int olPeach = 3;
    public const int olYellow = 4;
    public const int olGreen = 5;
    public const int olTeal = 6;
    /// <summary>
    /// No constant takes 7 or 10, so code that maps a number back to a name must allow gaps between
    /// 1 and 13.
    /// </summary>
    public const int olBlue = 8;
    public const int olPurple = 9;
    public const int olSteel = 11;
    public const int olDarkSteel = 12;
    public const int olGray = 13;
    /// <summary>
    /// From here the values run without gaps from 101 to 123, one per name, so a new name would
    /// need 124 to stay distinct.
    /// </summary>
    public const int olSlate = 101;
    public const int olDarkSlate = 102;
    public const int olLittleBoxLava = 103;
    public const int olLittleBoxLavender = 104;
    public const int olLittleBoxMaize = 105;
    public const int olLittleBoxOrange = 106;
    public const int olLittleBoxPeach = 107;
    public const int olLittleBoxPlum = 108;
    public const int olLittleBoxSage = 109;
    public const int olLittleBoxSky = 110;
    public const int olLittleBoxBlueberry = 111;
    public const int olLittleBoxTea = 112;
    public const int olLittleBoxTomato = 113;
    public const int olLittleBoxAvocado = 114;
    public const int olLittleBoxCranberry = 115;
    public const int olLittleBoxFlamingo = 116;
    public const int olLittleBoxLime = 117;
    public const int olLittleBoxPistachio = 118;
    public const int olLittleBoxRaspberry = 119;
    public const int olLittleBoxEucalyptus = 120;
    public const int olLittleBoxGrape = 121;
    public const int olLittleBoxPrimrose = 122;
    public const int olLittleBoxStone = 123;
}
