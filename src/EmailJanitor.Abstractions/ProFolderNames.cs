/*
 * Maps each ProFolder value to the text shown to users and lists the folders in a fixed order.
 */
using System;
using System.Collections.Generic;

namespace EmailJanitor.Abstractions;

public static class ProFolderNames
{
    /// <summary>
    /// Any value not listed, such as an undefined cast integer, throws ArgumentOutOfRangeException.
    /// Only ActionRequired's display text differs from its member name, because it gains a space.
    /// </summary>
    public static string GetDisplayName(ProFolder folder) => folder switch
    {
        ProFolder.Personal => "Personal",
        ProFolder.Work => "Work",
        ProFolder.Bills => "Bills",
        ProFolder.Subscriptions => "Subscriptions",
        ProFolder.Receipts => "Receipts",
        ProFolder.Orders => "Orders",
        ProFolder.Finance => "Finance",
        ProFolder.Travel => "Travel",
        ProFolder.Newsletters => "Newsletters",
        ProFolder.Social => "Social",
        ProFolder.Notifications => "Notifications",
        ProFolder.Important => "Important",
        ProFolder.ActionRequired => "Action Required",
        ProFolder.Archive => "Archive",
        ProFolder.Later => "Later",
        _ => throw new ArgumentOutOfRangeException(nameof(folder), folder, null)
    };

    /// <summary>
    /// Lists fifteen folders in the same order as the switch. A new enum member must also be added
    /// here, or All will leave it out.
    /// </summary>
    public static IReadOnlyList<ProFolder> All { get; } =
    [
        ProFolder.Personal,
        ProFolder.Work,
        ProFolder.Bills,
        ProFolder.Subscriptions,
        ProFolder.Receipts,
        ProFolder.Orders,
        ProFolder.Finance,
        ProFolder.Travel,
        ProFolder.Newsletters,
        ProFolder.Social,
        ProFolder.Notifications,
        ProFolder.Important,
        ProFolder.ActionRequired,
        ProFolder.Archive,
        ProFolder.Later
    ];
}
