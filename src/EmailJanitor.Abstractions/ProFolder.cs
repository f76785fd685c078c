/*
 * Names a fixed set of fifteen folder categories, with Personal as the default zero value.
 */
namespace EmailJanitor.Abstractions;
public enum ProFolder
{
    Personal,
    Work,
    Bills,
    Receipts,
    Orders,
    Finance,
    Travel,
    Newsletters,
    Social,
    Notifications,
    Important,
    ActionRequired,
    Archive,
    Later,
    Subscriptions
}
