/*
 * Drives the shop end to end through MainController with xUnit. Each test begins as a first
 * launch: the PlayerPrefs file is gone, console output is captured and no handlers sit on the
 * store events. It then buys items, switches the market flags and checks coins, affordability and
 * logged lines. Dispose clears the market flags so that the next test starts with an unpaid,
 * reachable market.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Soomla.Store;
using Xunit;

// The store events, PlayerPrefs and StoreInfo are static, shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ShopTests : IDisposable
{
    readonly StringWriter log = new StringWriter();

    public ShopTests()
    {
        // Removing the file makes every test a first launch: launch count, balances and reward
        // state all read as zero.
        File.Delete("PlayerPrefs.txt");
        Console.SetOut(log);
        newProcess();
    }

    public void Dispose()
    {
        // The market flags are static; resetting them keeps one test's paying or unreachable
        // market out of the next.
        Market.Pays = false;
        Market.Unreachable = false;
    }

    // A new launch starts with no handlers on the static store events.
    static void newProcess()
    {
        // GetFields returns the public fields, all static delegates here, so SetValue with a null
        // target clears every handler an earlier shop registered; without this, old shops would
        // still react to events.
        foreach (var field in typeof(StoreEvents).GetFields())
        {
            field.SetValue(null, null);
        }
    }

    static MainController launch()
    {
        MainController mainController = new MainController();
        mainController.Start();
        return mainController;
    }

    static MarketItem marketItemOf(VirtualCurrencyPack pack)
    {
        // Throws InvalidCastException for a pack that is sold for coins rather than through the
        // market.
        return ((PurchaseWithMarket)pack.PurchaseType).MarketItem;
    }

    [Fact]
    public void StartCountsLaunchesRefreshesPricesAndGivesTheRewardOnce()
    {
        // The test expects the refresh at launch to give each of these packs a new MarketItem
        // object with the same ProductId, so the old objects are saved first for comparison.
        VirtualCurrencyPack[] packs = new MyInAppPurchase.MyStoreAssets().GetCurrencyPacks();
        MarketItem[] before = packs.Select(marketItemOf).ToArray();
        MainController first = launch();
        Assert.Equal(1, first.saveData.launchCount);
        Assert.True(first.myInAppPurchase.inited);
        Assert.Contains("MainController : onInitComplete()", log.ToString());
        Assert.Contains("myIAP : onBillingSupported()", log.ToString());
        // The first-launch reward gives 250 coins.
        Assert.Equal(first.firstLaunchRewardCoin, first.myInAppPurchase.coin);
        Assert.All(packs.Zip(before), p => Assert.NotSame(p.Second, marketItemOf(p.First)));
        Assert.Equal(before.Select(m => m.ProductId), packs.Select(p => marketItemOf(p).ProductId));

        // Handlers are cleared but the PlayerPrefs file stays, as in a real restart: the count
        // goes from 1 to 2, and the coins stay at 250 because the reward is given only once.
        newProcess();
        MainController second = launch();
        Assert.Equal(2, second.saveData.launchCount);
        Assert.Equal(first.firstLaunchRewardCoin, second.myInAppPurchase.coin);
    }

    [Fact]
    public void BuyingABoostTakesItsCoinsAndUpdatesTheTable()
    {
        MyInAppPurchase shop = launch().myInAppPurchase;
        Func<string[]> table = () => shop.itemsAffordability.Select(p => new InspectableKeyAndValue<string, bool>(p)).Select(e => e.Key + "=" + e.Value).ToArray();
        // With 250 coins, boost1 and boost2 are affordable and boost3 is not.
        Assert.Equal(new[] { "boost1=True", "boost2=True", "boost3=False" }, table());
        List<string> seen = new List<string>();
        shop.SetOnCurrencyBalanceChangedAction(balance => seen.Add("coin " + balance)).SetOnGoodBalanceChangedAction(() => seen.Add("good"));

        shop.Buy("boost1");

        // 250 - 100 = 150, so boost1 costs 100 coins; the coin event comes before the good event
        // because BuyItem takes the price before it gives the item.
        Assert.Equal(150, shop.coin);
        Assert.Equal(new[] { "coin 150", "good" }, seen);
        // boost2 is now unaffordable, so its price is above 150 and at most 250.
        Assert.Equal(new[] { "boost1=True", "boost2=False", "boost3=False" }, table());
    }

    [Fact]
    public void ARefusedPurchaseChangesNothing()
    {
        MyInAppPurchase shop = launch().myInAppPurchase;

        Assert.ThrowsAny<Exception>(() => shop.Buy("boost3"));
        Assert.Throws<VirtualItemNotFoundException>(() => shop.Buy("boost4"));

        Assert.Equal(250, shop.coin);
        Assert.Equal(0, StoreInventory.GetItemBalance("boost3"));
        Assert.False(shop.itemsAffordability["boost3"]);
    }

    [Fact]
    public void ACoinPackIsBoughtOnlyWhenTheMarketPays()
    {
        MyInAppPurchase shop = launch().myInAppPurchase;
        List<string> seen = new List<string>();
        shop.SetOnMarketPurchaseStartedAction(pvi => seen.Add("started " + pvi.ItemId))
            .SetOnMarketPurchaseCancelledAction(pvi => seen.Add("cancelled " + pvi.ItemId))
            .SetOnMarketPurchaseAction((pvi, payload, extra) => seen.Add("bought " + pvi.ItemId));

        // With an unpaid market the purchase is started and then cancelled, and no coins are
        // given.
        shop.Buy("nobunaga_item_001");
        Assert.Equal(new[] { "started nobunaga_item_001", "cancelled nobunaga_item_001" }, seen);
        Assert.Equal(250, shop.coin);

        seen.Clear();
        Market.Pays = true;
        shop.Buy("nobunaga_item_001");
        Assert.Equal(new[] { "started nobunaga_item_001", "bought nobunaga_item_001" }, seen);
        // The pack adds 100 coins, from 250 to 350, which makes boost3 affordable, so its price
        // lies between 251 and 350.
        Assert.Equal(350, shop.coin);
        Assert.True(shop.itemsAffordability["boost3"]);
    }

    [Fact]
    public void ASetterChainsAndALaterCallReplacesOrTurnsOffTheAction()
    {
        MyInAppPurchase shop = launch().myInAppPurchase;
        List<int> errorCodes = new List<int>();

        Assert.Same(shop, shop.SetOnUnexpectedStoreErrorAction(errorCode => errorCodes.Add(-1)).SetOnUnexpectedStoreErrorAction(errorCodes.Add));
        // The event is invoked directly, without ?., so the field must stay non-null even after
        // the action is set to null; the test expects only 7, because the -1 action was replaced
        // and 8 was dropped.
        StoreEvents.OnUnexpectedStoreError(7);
        shop.SetOnUnexpectedStoreErrorAction(null);
        StoreEvents.OnUnexpectedStoreError(8);

        Assert.Equal(new[] { 7 }, errorCodes);
    }

    [Fact]
    public void AnUnreachableMarketIsAskedFourTimesThenReportedAndBillingIsReported()
    {
        Market.Unreachable = true;
        int failures = 0;
        // Subscribed after newProcess cleared the field and before launch, so it counts every
        // refresh attempt the shop makes.
        StoreEvents.OnMarketItemsRefreshFailed += str => failures++;

        MainController mainController = launch();

        // The test expects four failed refreshes but only one onInitError line for them, plus one
        // for billing, and a shop that is not marked as initialised.
        Assert.Equal(4, failures);
        Assert.Single(log.ToString().Split('\n'), line => line.StartsWith("MainController : onInitError() : エラー箇所 : onMarketItemsRefreshFailed()"));
        Assert.Contains("MainController : onInitError() : エラー箇所 : onBillingNotSupported()に到達", log.ToString());
        Assert.False(mainController.myInAppPurchase.inited);
    }
}
