/*
 * Holds the groups an appointment can be assigned to: category groups added by the importer plus
 * one default group set per calendar. SetDefaultGroup removes the previous default before adding
 * the new one, so defaults do not pile up across calendars. GetGroup resolves an appointment's
 * semicolon-separated category string to the group whose display name equals its first category,
 * falling back to the default. MapOutlookColorToColor turns a category color index into a packed
 * color built from constant-table channel values.
 */
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookGroups : List<Group>
    {
        /// <summary>
        /// The current default is also an element of the list. It stays null until SetDefaultGroup
        /// is first called.
        /// </summary>
        private Group defaultGroup;

        public Group DefaultGroup => defaultGroup;

        public void SetDefaultGroup(Group defaultGroup)
        {
            // On the first call the field is null and nothing is removed. Later calls take out the
            // earlier calendar's group, so the list holds only the latest default set here.
            if (this.Contains(this.defaultGroup))
            {
                this.Remove(this.defaultGroup);
            }

            this.defaultGroup = defaultGroup;
            this.Add(defaultGroup);
        }

        /// <summary>
        /// Each index from 0 to 25 has its own red, green and blue channel values, read from
        /// constant-table entries and cast to byte.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            switch (outlookColor)
            {
                case 0: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(4), (byte)ConstantTable.GetInt(5), (byte)ConstantTable.GetInt(6));
                case 1: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(7), (byte)ConstantTable.GetInt(8), (byte)ConstantTable.GetInt(9));
                case 2: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(10), (byte)ConstantTable.GetInt(11), (byte)ConstantTable.GetInt(12));
                case 3: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(13), (byte)ConstantTable.GetInt(14), (byte)ConstantTable.GetInt(15));
                case 4: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(16), (byte)ConstantTable.GetInt(17), (byte)ConstantTable.GetInt(18));
                case 5: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(19), (byte)ConstantTable.GetInt(20), (byte)ConstantTable.GetInt(21));
                case 6: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(22), (byte)ConstantTable.GetInt(23), (byte)ConstantTable.GetInt(24));
                case 7: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(25), (byte)ConstantTable.GetInt(26), (byte)ConstantTable.GetInt(27));
                case 8: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(28), (byte)ConstantTable.GetInt(29), (byte)ConstantTable.GetInt(30));
                case 9: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(31), (byte)ConstantTable.GetInt(8), (byte)ConstantTable.GetInt(32));
                case 10: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(33), (byte)ConstantTable.GetInt(34), (byte)ConstantTable.GetInt(35));
                case 11: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(33), (byte)ConstantTable.GetInt(36), (byte)ConstantTable.GetInt(23));
                case 12: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(37), (byte)ConstantTable.GetInt(38), (byte)ConstantTable.GetInt(39));
                case 13: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(40), (byte)ConstantTable.GetInt(40), (byte)ConstantTable.GetInt(40));
                case 14: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(41), (byte)ConstantTable.GetInt(41), (byte)ConstantTable.GetInt(41));
                case 15: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(42), (byte)ConstantTable.GetInt(42), (byte)ConstantTable.GetInt(42));
                case 16: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(43), (byte)ConstantTable.GetInt(44), (byte)ConstantTable.GetInt(45));
                case 17: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(32), (byte)ConstantTable.GetInt(46), (byte)ConstantTable.GetInt(47));
                case 18: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(48), (byte)ConstantTable.GetInt(49), (byte)ConstantTable.GetInt(50));
                case 19: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(51), (byte)ConstantTable.GetInt(52), (byte)ConstantTable.GetInt(3));
                case 20: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(53), (byte)ConstantTable.GetInt(15), (byte)ConstantTable.GetInt(54));
                case 21: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(55), (byte)ConstantTable.GetInt(56), (byte)ConstantTable.GetInt(57));
                case 22: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(58), (byte)ConstantTable.GetInt(59), (byte)ConstantTable.GetInt(60));
                case 23: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(61), (byte)ConstantTable.GetInt(62), (byte)ConstantTable.GetInt(63));
                case 24: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(64), (byte)ConstantTable.GetInt(65), (byte)ConstantTable.GetInt(66));
                case 25: return ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(67), (byte)ConstantTable.GetInt(68), (byte)ConstantTable.GetInt(37));
                // Any other index throws. The importer's category loop catches only COMException,
                // so this exception is not swallowed there.
                default: throw new ArgumentOutOfRangeException(nameof(outlookColor));
            }
        }

        public Group GetGroup(string categories)
        {
            // SetDefaultGroup must run first. The importer does this for each calendar before
            // reading its appointments.
            if (DefaultGroup == null) throw new Exception(ResourceStrings.GetString(4746));

            // An appointment with no categories falls back to the calendar's default group.
            if (string.IsNullOrEmpty(categories))
            {
                return this.DefaultGroup;
            }
            // Only the first category counts: "Red; Blue" resolves to "Red". The string is
            // non-empty here, so Split returns at least one element and First cannot throw.
            var category = categories.Split(new[] { ';' }, StringSplitOptions.None).First().Trim();

            // An exact, case-sensitive match against the display names of category groups. A
            // default group carrying that name would also match.
            var group = this.FirstOrDefault(g => g.DisplayName == category);

            // An unknown category name, for example one added in Outlook after the category groups
            // were loaded, also falls back to the default.
            if (group == null)
            {
                return this.DefaultGroup;
            }

            return group;
        }
    }
}
