/*
 * Holds the groups used while importing Outlook items and picks a group for each item from its
 * category string. The list contains the category groups plus one replaceable default group, which
 * GetGroup falls back to when a category is missing or unmatched.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookGroups : List<Group>
    {
        Group defaultGroup;

        public Group DefaultGroup
        {
            get { return defaultGroup; }
        }

        /// <summary>
        /// Removes the previous default, if any, before appending the new one, so earlier defaults
        /// do not pile up. On the first call the field is null, which Contains simply reports as
        /// absent.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            if (Contains(this.defaultGroup)) Remove(this.defaultGroup);
            this.defaultGroup = defaultGroup;
            Add(this.defaultGroup);
        }

        // Convert Outlook category color to Color value
        public static int MapOutlookColorToColor(int outlookColor)
        {
            // Fixed table for codes 0 to 25. Any other code throws ArgumentOutOfRangeException
            // instead of falling back to a color.
            switch (outlookColor)
            {
                case 0:
                    return ColorHelper.RgbValuesToColor(250, 99, 90);
                case 1:
                    return ColorHelper.RgbValuesToColor(255, 162, 58);
                case 2:
                    return ColorHelper.RgbValuesToColor(255, 213, 53);
                case 3:
                    return ColorHelper.RgbValuesToColor(244, 234, 34);
                case 4:
                    return ColorHelper.RgbValuesToColor(145, 214, 41);
                case 5:
                    return ColorHelper.RgbValuesToColor(64, 190, 74);
                case 6:
                    return ColorHelper.RgbValuesToColor( 37, 153, 81);
                case 7:
                    return ColorHelper.RgbValuesToColor( 95, 171, 239);
                case 8:
                    return ColorHelper.RgbValuesToColor( 101, 85, 203);
                case 9:
                    return ColorHelper.RgbValuesToColor(242, 123, 242);
                case 10:
                    return ColorHelper.RgbValuesToColor(239, 95, 147);
                case 11:
                    return ColorHelper.RgbValuesToColor(239, 179, 64);
                case 12:
                    return ColorHelper.RgbValuesToColor(149, 150, 152);
                case 13:
                    return ColorHelper.RgbValuesToColor(40, 40, 40);
                case 14:
                    return ColorHelper.RgbValuesToColor(41, 41, 41);
                case 15:
                    return ColorHelper.RgbValuesToColor(42, 42, 42);
                case 16:
                    return ColorHelper.RgbValuesToColor( 50, 50, 50);
                case 17:
                    return ColorHelper.RgbValuesToColor(94, 201, 98);
                case 18:
                    return ColorHelper.RgbValuesToColor( 48, 49, 60);
                case 19:
                    return ColorHelper.RgbValuesToColor(137, 207, 0);
                case 20:
                    return ColorHelper.RgbValuesToColor( 178, 224, 255);
                case 21:
                    return ColorHelper.RgbValuesToColor(255, 33, 140);
                case 22:
                    return ColorHelper.RgbValuesToColor(251, 59, 59);
                case 23:
                    return ColorHelper.RgbValuesToColor(40, 81, 58);
                case 24:
                    return ColorHelper.RgbValuesToColor( 255, 168, 113);
                case 25:
                    return ColorHelper.RgbValuesToColor(5, 94, 47);
                default:
                    throw new ArgumentOutOfRangeException("outlookColor");
            }
        }

        /// <summary>
        /// Example: "Work; Travel" gives "Work" after the split and trim, which is matched
        /// case-sensitively against DisplayName; the first match in list order wins. An empty
        /// string or no match returns DefaultGroup. Because the default group is in the list, a
        /// category equal to its name also matches it. Throws if SetDefaultGroup was never called.
        /// </summary>
        public Group GetGroup(string categories)
        {

            string groupDisplayName;

            if (DefaultGroup == null) throw new Exception("The Default Group didn't get set properly.");

            if (string.IsNullOrEmpty(categories)) return DefaultGroup;

            groupDisplayName = categories.Split(';').First().Trim();

            //Find Group with GroupDisplayName in list
            Group currentGroup = this.FirstOrDefault(a => a.DisplayName == groupDisplayName);

            if (currentGroup == null) currentGroup = DefaultGroup;

            return currentGroup;
        }
    }
}
