// Plays Unity's part (creates MainController and calls its Start) and the shop screen's: buys
// the item IDs given as arguments and prints what comes back.
using System;
using Soomla.Store;

// Mimics Unity: creating the controller and calling Start counts a launch and builds the shop.
MainController mainController = new MainController();
mainController.Start();
Console.WriteLine("launch " + mainController.saveData.launchCount);

// Each setter returns the shop, so the calls chain; every handler prints one store event that a
// purchase raises.
MyInAppPurchase shop = mainController.myInAppPurchase
    .SetOnCurrencyBalanceChangedAction(balance => Console.WriteLine("coin balance changed: " + balance))
    .SetOnMarketPurchaseStartedAction(pvi => Console.WriteLine("market purchase started: " + pvi.ItemId))
    .SetOnMarketPurchaseCancelledAction(pvi => Console.WriteLine("market purchase cancelled: " + pvi.ItemId))
    .SetOnMarketPurchaseAction((pvi, payload, extra) => Console.WriteLine("market purchase: " + pvi.ItemId))
    .SetOnUnexpectedStoreErrorAction(errorCode => Console.WriteLine("store error: " + errorCode))
    .SetOnGoodBalanceChangedAction(() => Console.WriteLine("good balance changed"));
show();

foreach (string itemID in args)
{
    Console.WriteLine("Buy " + itemID);
    try
    {
        // An unknown ID or too few coins throws; the catch reports it and the loop goes on to the
        // next argument.
        shop.Buy(itemID);
    }
    catch (Exception e)
    {
        Console.WriteLine("refused: " + e.Message);
    }
    show();
}

void show()
{
    Console.WriteLine("coin: " + shop.coin);
    // itemsAffordability pairs item IDs with whether the current coins cover them; show runs after
    // every purchase, so the table follows the balance.
    foreach (var pair in shop.itemsAffordability)
    {
        InspectableKeyAndValue<string, bool> entry = new InspectableKeyAndValue<string, bool>(pair);
        Console.WriteLine("  " + entry.Key + " affordable: " + entry.Value);
    }
}
