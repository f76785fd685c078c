// STAND-IN for the Pro purchase (Stripe checkout) and product review pages, whose addresses
// this repository does not hold. Both open nothing and say the page is unavailable.
namespace EmailJanitor.Desktop.ViewModels;

public static class ProductPurchaseLink
{
    public static bool TryOpenInDefaultBrowser(out string message)
    {
        message = "The Pro purchase page is not available in this build.";
        return false;
    }
}

public static class ProductReviewLink
{
    public static bool TryOpenInDefaultBrowser() => false;
}
