using System;

namespace Plugins.CustomTitle
{
    /// <summary>Built-in texts of the plug-in.</summary>
    public static class Resource
    {
        /// <summary>
        /// The built-in rules file, written as the local rules file when there is none: a header of
        /// comment lines ('#') in the format CustomTitleRetreiver.LoadFileRules reads, and no rules.
        /// Lines end with Environment.NewLine because that is what LoadFileRules splits on.
        /// </summary>
        public static string LocalizedText { get; } = string.Join(Environment.NewLine, new[]
        {
            "# Custom title rules",
            "#",
            "# Each rule is one line; its columns are separated by tabs. Lines starting with # are comments.",
            "#   column 1: process name (as the tracker reports it, e.g. notepad)",
            "#   column 2: group pattern, a regular expression run on the window title;",
            "#             the first non-empty captured group is the document group",
            "#   columns 3 and 4: not used",
            "#   column 5: document pattern (optional); the first non-empty captured group is the document,",
            "#             and without a document pattern the document is the group",
            "#   column 6: not used",
            "#   column 7: document replacement (optional); every match of the document pattern in the",
            "#             title is replaced with it ($1 is the first group) and the result is the document",
            "#   column 8: group replacement (optional); the same for the group pattern",
            "#",
            "# Rules of a process are tried in order, rules in this file before the common rules;",
            "# the first rule that gives a non-empty group wins.",
            "#",
            "# Example: for the title \"notes.txt - Notepad\" the rule below gives notes.txt",
            "# notepad<TAB>^(.+) - Notepad$",
            ""
        });
    }
}
