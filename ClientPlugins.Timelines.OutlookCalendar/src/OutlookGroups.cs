/*
 * Holds the groups an Outlook import can assign to appointments: category groups plus one default
 * group that is itself a list member. SetDefaultGroup swaps the default in place. GetGroup
 * resolves an appointment's comma-separated category string to a group by display name, falling
 * back to the default. MapOutlookColorToColor turns an Outlook category color constant into a
 * color value through ColorHelper. The importer adds category groups first, then calls
 * SetDefaultGroup once per calendar before resolving that calendar's appointments.
 */
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar;

/// <summary>
/// Callers add category groups with the inherited Add. DefaultGroup can only be assigned through
/// SetDefaultGroup.
/// </summary>
public class OutlookGroups : List<Group>
{
    public Group DefaultGroup { get; private set; }

    /// <summary>
    /// Removes the old default from the list before adding the new one, so earlier defaults are not
    /// left behind for GetGroup to match by name. On the first call DefaultGroup is null and
    /// nothing is removed.
    /// </summary>
    public void SetDefaultGroup(Group defaultGroup)
    {
        if (Contains(DefaultGroup))
            Remove(DefaultGroup);

        DefaultGroup = defaultGroup;
        Add(DefaultGroup);
    }

    /// <summary>
    /// Each listed constant maps to a fixed red, green and blue triple packed by
    /// ColorHelper.RgbValuesToColor. Any value not listed throws ArgumentOutOfRangeException.
    /// </summary>
    public static int MapOutlookColorToColor(int outlookColor)
    {
        switch (outlookColor)
        {
            case OutlookCalendarColorCategories.olBlue:
                return ColorHelper.RgbValuesToColor(0x1e, 0x90, 0xff);
            case OutlookCalendarColorCategories.olGreen:
                return ColorHelper.RgbValuesToColor(0xa7, 0xcd, 0x00);
            case OutlookCalendarColorCategories.olPeach:
                return ColorHelper.RgbValuesToColor(0xff, 0xec, 0xdd);
            case OutlookCalendarColorCategories.olOrange:
                return ColorHelper.RgbValuesToColor(0xff, 0xa5, 0x00);
            case OutlookCalendarColorCategories.olPurple:
                return ColorHelper.RgbValuesToColor(0x80, 0x00, 0x80);
            case OutlookCalendarColorCategories.olRed:
                return ColorHelper.RgbValuesToColor(0xff, 0x00, 0x00);
            case OutlookCalendarColorCategories.olYellow:
                return ColorHelper.RgbValuesToColor(0xff, 0xff, 0x00);
            case OutlookCalendarColorCategories.olTeal:
                return ColorHelper.RgbValuesToColor(0x00, 0x80, 0x80);
            case OutlookCalendarColorCategories.olGray:
                return ColorHelper.RgbValuesToColor(0x85, 0xa5, 0x9b);
            case OutlookCalendarColorCategories.olLittleBoxLava:
                return ColorHelper.RgbValuesToColor(0xc5, 0x00, 0x00);
            case OutlookCalendarColorCategories.olLittleBoxLavender:
                return ColorHelper.RgbValuesToColor(0xea, 0x65, 0xff);
            case OutlookCalendarColorCategories.olLittleBoxMaize:
                return ColorHelper.RgbValuesToColor(0xde, 0xcc, 0x18);
            case OutlookCalendarColorCategories.olLittleBoxOrange:
                return ColorHelper.RgbValuesToColor(0xff, 0xa5, 0x04);
            case OutlookCalendarColorCategories.olLittleBoxPeach:
                return ColorHelper.RgbValuesToColor(0xfe, 0xd9, 0x8e);
            case OutlookCalendarColorCategories.olLittleBoxPlum:
                return ColorHelper.RgbValuesToColor(0x75, 0x24, 0x78);
            case OutlookCalendarColorCategories.olLittleBoxSage:
                return ColorHelper.RgbValuesToColor(0x64, 0x9f, 0x8f);
            case OutlookCalendarColorCategories.olLittleBoxSky:
                return ColorHelper.RgbValuesToColor(0x03, 0xcb, 0xfd);
            case OutlookCalendarColorCategories.olLittleBoxBlueberry:
                return ColorHelper.RgbValuesToColor(0x33, 0x01, 0xea);
            case OutlookCalendarColorCategories.olLittleBoxTea:
                return ColorHelper.RgbValuesToColor(0x99, 0xbf, 0x4c);
            case OutlookCalendarColorCategories.olLittleBoxTomato:
                return ColorHelper.RgbValuesToColor(0xff, 0x10, 0x49);
            case OutlookCalendarColorCategories.olSteel:
                return ColorHelper.RgbValuesToColor(0x70, 0x70, 0x70);
            case OutlookCalendarColorCategories.olDarkSteel:
                return ColorHelper.RgbValuesToColor(0x28, 0x28, 0x28);
            case OutlookCalendarColorCategories.olSlate:
                return ColorHelper.RgbValuesToColor(0x2a, 0x2a, 0x2a);
            case OutlookCalendarColorCategories.olDarkSlate:
                return ColorHelper.RgbValuesToColor(0x2a, 0x2a, 0x2a);
            case OutlookCalendarColorCategories.olLittleBoxAvocado:
                return ColorHelper.RgbValuesToColor(0xac, 0xe0, 0x6c);
            case OutlookCalendarColorCategories.olLittleBoxCranberry:
                return ColorHelper.RgbValuesToColor(0xfc, 0x68, 0xad);
            case OutlookCalendarColorCategories.olLittleBoxFlamingo:
                return ColorHelper.RgbValuesToColor(0xf7, 0x22, 0x63);
            case OutlookCalendarColorCategories.olLittleBoxLime:
                return ColorHelper.RgbValuesToColor(0xae, 0xee, 0x00);
            case OutlookCalendarColorCategories.olLittleBoxPistachio:
                return ColorHelper.RgbValuesToColor(0xaa, 0xd8, 0x3b);
            case OutlookCalendarColorCategories.olLittleBoxRaspberry:
                return ColorHelper.RgbValuesToColor(0xfe, 0x51, 0x90);
            case OutlookCalendarColorCategories.olLittleBoxEucalyptus:
                return ColorHelper.RgbValuesToColor(0x59, 0x92, 0x85);
            case OutlookCalendarColorCategories.olLittleBoxGrape:
                return ColorHelper.RgbValuesToColor(0x8b, 0x5c, 0xf8);
            case OutlookCalendarColorCategories.olLittleBoxPrimrose:
                return ColorHelper.RgbValuesToColor(0xf5, 0xf4, 0xbb);
            case OutlookCalendarColorCategories.olLittleBoxStone:
                return ColorHelper.RgbValuesToColor(0xc8, 0xbb, 0xaf);
            default:
                throw new ArgumentOutOfRangeException(nameof(outlookColor));
        }
    }

    /// <summary>
    /// Throws if SetDefaultGroup has not been called. A null or empty string returns the default.
    /// Otherwise only the first comma-separated category is used, trimmed, and compared to
    /// DisplayName with case-sensitive equality. For example, "Work, Travel" resolves to the group
    /// named "Work", or to the default when no group has that name.
    /// </summary>
    public Group GetGroup(string categories)
    {
        if (DefaultGroup == null)
            throw new Exception("Default Group cannot be null");

        if (string.IsNullOrEmpty(categories))
            return DefaultGroup;

        var category = categories.Split(',').First().Trim();

        // FirstOrDefault returns the earliest match, and category groups are added before any
        // default. The default group is also in the list, so a category equal to its display name
        // finds it here.
        var group = this.FirstOrDefault(g => g.DisplayName == category);

        return group ?? DefaultGroup;
    }
}
