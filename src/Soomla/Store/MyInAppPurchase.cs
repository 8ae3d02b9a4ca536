/*
 * Wraps the Soomla store for the game: it defines a coin currency, four coin packs bought through
 * the market, and three boosts bought with coins, and it reports store events to callbacks the
 * caller supplies. The constructor subscribes every handler, registers MyStoreAssets and starts
 * the billing service. When the store reports it is initialized, market item details are
 * requested, with up to three retries on failure. A successful refresh copies store prices into
 * the coin packs, grants the first-launch reward, and builds the affordability map. Only then is
 * inited set and onInitComplete called; errors along the way go to onInitError.
 */
using UnityEngine;
using Soomla.Store;
using System.Collections.Generic;
using System;

namespace Soomla.Store {
/// <summary>
/// Holds no state of its own beyond the fields below; the inventory itself lives in StoreInventory,
/// and this class reacts to its static events.
/// </summary>
public class MyInAppPurchase
{
	/// <summary>
	/// Called once when setup reaches setupItemsAffordability; stays null if the caller passes
	/// none.
	/// </summary>
	private Action onInitComplete = null;
	/// <summary>
	/// Receives a text message naming the failing step: a billing-unsupported report, refresh
	/// failures after all retries, or a missing virtual item during the first-launch setup.
	/// </summary>
	private Action<string> onInitError = null;
    /// <summary>
    /// Read only for saveData.launchCount, to decide whether to grant the first-launch reward.
    /// </summary>
    MainController mc = null;

    /// <summary>
    /// The same instance given to SoomlaStore.Initialize, so the refresh handler can update the
    /// market details of the registered coin packs.
    /// </summary>
    public MyStoreAssets storeAssets = null;
    /// <summary>
    /// Becomes true only after the affordability map is first built, which is after a successful
    /// market refresh.
    /// </summary>
    public bool inited = false;

    //アイテム購入可否リスト（Boolで購入できるかのみ）
    public Dictionary<string, bool> itemsAffordability = null;

    /// <summary>
    /// Gives firstLaunchRewardCoin units of the coin currency; its Owned flag keeps it from being
    /// granted twice.
    /// </summary>
    Soomla.Reward firstLaunchReward = null;
	
	/// <summary>
	/// These callbacks are set through the chained Set... methods below; each handler does nothing
	/// while its callback is null.
	/// </summary>
	private Action<int> onUnexpectedStoreErrorAction = null;
	private Action<int> onCurrencyBalanceChangedAction= null;
	private Action<PurchasableVirtualItem, string, Dictionary<string, string>> onMarketPurchaseAction = null;
	private Action<PurchasableVirtualItem> onMarketPurchaseStartedAction = null;
	private Action<PurchasableVirtualItem> onMarketPurchaseCancelledAction = null;
	private Action onGoodBalanceChangedAction = null;
	

    /// <summary>
    /// Callbacks passed here can be null; initialization continues in the event handlers after this
    /// returns.
    /// </summary>
    public MyInAppPurchase(MainController mainController, int firstLaunchRewardCoin, Action onInitComplete = null, Action<string> onInitError = null) //コンストラクタ
	{
        mc = mainController;

		if(onInitComplete != null)
		{
			this.onInitComplete = onInitComplete;
		}
		if(onInitError != null)
		{
			this.onInitError = onInitError;
		}
		
		StoreEvents.OnSoomlaStoreInitialized += onSoomlaStoreInitialized;
		StoreEvents.OnCurrencyBalanceChanged += onCurrencyBalanceChanged;
		StoreEvents.OnUnexpectedStoreError += onUnexpectedStoreError;
		
		StoreEvents.OnMarketPurchase += onMarketPurchase;
		StoreEvents.OnMarketRefund += onMarketRefund;
		StoreEvents.OnItemPurchased += onItemPurchased;
		
		StoreEvents.OnGoodEquipped += onGoodEquipped;
		StoreEvents.OnGoodUnEquipped += onGoodUnequipped;
		StoreEvents.OnGoodUpgrade += onGoodUpgrade;
		
		StoreEvents.OnBillingSupported += onBillingSupported;
		StoreEvents.OnBillingNotSupported += onBillingNotSupported;
		
		StoreEvents.OnMarketPurchaseStarted += onMarketPurchaseStarted;
		StoreEvents.OnItemPurchaseStarted += onItemPurchaseStarted;
		StoreEvents.OnGoodBalanceChanged += onGoodBalanceChanged;
		
		StoreEvents.OnMarketPurchaseCancelled += onMarketPurchaseCancelled;
		
		StoreEvents.OnRestoreTransactionsStarted += onRestoreTransactionsStarted;
		StoreEvents.OnRestoreTransactionsFinished += onRestoreTransactionsFinished;

        StoreEvents.OnMarketItemsRefreshFinished += onMarketItemsRefreshFinished;
        StoreEvents.OnMarketItemsRefreshFailed += onMarketItemsRefreshFailed;
        StoreEvents.OnIabServiceStarted += onIabServiceStarted;
        StoreEvents.OnIabServiceStopped += onIabServiceStopped;

        // Built before the store is initialized so that it already exists when the refresh handler
        // tries to give it.
        firstLaunchReward = new Soomla.VirtualItemReward("first-launch", "Give Money at first launch", 
            MyStoreAssets.MYCOIN_CURRENCY.ItemId, firstLaunchRewardCoin);
        storeAssets = new MyStoreAssets();
        SoomlaStore.Initialize(storeAssets);
        // Billing starts in the background, so results arrive later through the subscribed events.
        SoomlaStore.StartIabServiceInBg();
    }
	
	void LOG(string str)
	{
		Debug.Log("myIAP : "+str);
	}

    /// <summary>
    /// Balance of the first registered currency; MyStoreAssets registers only the coin, so this is
    /// the coin balance.
    /// </summary>
    public int coin
    {
        get
        {
            return StoreInventory.GetItemBalance(StoreInfo.Currencies[0].ItemId);
        }
    }

    /// <summary>
    /// The item ID must be one registered in MyStoreAssets; coin packs go through the market and
    /// boosts spend coins, as their purchase types set.
    /// </summary>
    public void Buy(string itemID)
    {
        StoreInventory.BuyItem(itemID);
    }
		
	public void onUnexpectedStoreError(int errorCode)
	{
		if(onUnexpectedStoreErrorAction != null)
		{
			onUnexpectedStoreErrorAction(errorCode);
		}
	}
	/// <summary>
	/// Returns this so setters chain, e.g. new
	/// MyInAppPurchase(...).SetOnUnexpectedStoreErrorAction(a).SetOnMarketPurchaseAction(b); a
	/// later call replaces the earlier callback.
	/// </summary>
	public MyInAppPurchase SetOnUnexpectedStoreErrorAction(Action<int> act)
	{
		onUnexpectedStoreErrorAction = act;
		return this;
	}

    /// <summary>
    /// With 3, the refresh is attempted up to four times: the first request plus three retries.
    /// </summary>
    private int marketItemRetryCount = 3;         //値取得失敗から再試行するカウント

    public void onSoomlaStoreInitialized()
    {
        // Reset here so that a later initialization gets its full set of retries again.
        marketItemRetryCount = 3; //再試行回数のリセット
        SoomlaStore.RefreshMarketItemsDetails();
    }

    /// <summary>
    /// Trace: failures with count 3, 2, 1 decrement it to 2, 1, 0 and request again; the fourth
    /// failure finds 0 and reports through onInitError, so inited stays false.
    /// </summary>
    public void onMarketItemsRefreshFailed(string str)
    {
        //失敗したら3回再試行
        if (marketItemRetryCount > 0)
        {
            marketItemRetryCount--;
            SoomlaStore.RefreshMarketItemsDetails();
            return;
        }

        if (onInitError != null)
        {
            onInitError("エラー箇所 : onMarketItemsRefreshFailed() : " + str);
        }
    }

    /// <summary>
    /// Each returned market item replaces the MarketItem of the pack with the same product ID, e.g.
    /// details for "nobunaga_item_002" go onto COIN_300, so displayed prices come from the store
    /// rather than the values in MyStoreAssets.
    /// </summary>
    public void onMarketItemsRefreshFinished(List<MarketItem> marketItems)
    {
        foreach (MarketItem item in marketItems)
        {
            foreach(VirtualCurrencyPack cp in storeAssets.GetCurrencyPacks())
            {
                // All four shown packs use PurchaseWithMarket, so the cast yields their purchase
                // type.
                PurchaseWithMarket p = cp.PurchaseType as PurchaseWithMarket;
                if(p.MarketItem.ProductId == item.ProductId)
                {
                    p.MarketItem = item;
                }
            }
        }

        // If a VirtualItemNotFoundException is thrown before setupItemsAffordability finishes,
        // inited stays false and onInitComplete is not called; only onInitError hears about it.
        try
        {
            //初回起動時にリワードを渡す
            if (mc.saveData.launchCount == 1 && !firstLaunchReward.Owned)
            {
                // Granted only when launchCount is exactly 1 and the reward is not yet owned, so a
                // repeated refresh in that same launch does not give it twice.
                firstLaunchReward.Give();
            }

            //全アイテムの購入可否チェック
            setupItemsAffordability();

        }
        catch (VirtualItemNotFoundException e)
        {
            if (onInitError != null)
            {
                onInitError("エラー箇所 : onSoomlaStoreInitialized() try-catch" + e.ToString());
            }
        }
    }

    //全アイテムの購入可否をリストアップする
    public void setupItemsAffordability()
    {
        // A fresh map on every call, keyed by each good's ID; Add would throw on a duplicate ID,
        // and the three boosts have distinct IDs.
        itemsAffordability = new Dictionary<string, bool>();

        foreach (VirtualGood item in StoreInfo.Goods)
        {
            // Example: with a balance of 250 coins, boost1 (100) and boost2 (200) map to true and
            // boost3 (300) to false.
            itemsAffordability.Add(item.ID, StoreInventory.CanAfford(item.ID));
        }
        // Set only after the map is complete, so a caller seeing inited can read
        // itemsAffordability.
        inited = true;
        if (onInitComplete != null)
        {
            onInitComplete();
        }
    }

    /// <summary>
    /// Recomputes every entry after any coin change, so the map tracks the new balance; before
    /// setup the map is null and only the callback runs.
    /// </summary>
    public void onCurrencyBalanceChanged(VirtualCurrency virtualCurrency, int balance, int amountAdded)
    {
        if(itemsAffordability != null)
        {
            // Keys are copied first because writing to the dictionary while enumerating its Keys
            // can invalidate that enumerator.
            List<string> keys = new List<string>(itemsAffordability.Keys);
            foreach (string key in keys)
            {
                itemsAffordability[key] = StoreInventory.CanAfford(key);
            }
        }
        if(onCurrencyBalanceChangedAction != null)
        {
            // Only the new balance is passed on; the currency and the amount added are dropped.
            onCurrencyBalanceChangedAction(balance);
        }
    }
	public MyInAppPurchase SetOnCurrencyBalanceChangedAction(Action<int> act)
	{
		onCurrencyBalanceChangedAction = act;
		return this;
	}


    public void onMarketPurchase(PurchasableVirtualItem pvi, string payload, Dictionary<string, string> extra)
	{
		if(onMarketPurchaseAction != null)
		{
			onMarketPurchaseAction(pvi, payload, extra);
		}
	}
	public MyInAppPurchase SetOnMarketPurchaseAction(Action<PurchasableVirtualItem, string, Dictionary<string, string>> act)
	{
		onMarketPurchaseAction = act;
		return this;
	}


    /// <summary>
    /// This handler and the other log-only ones below only write to the debug log and call no
    /// callback.
    /// </summary>
    public void onMarketRefund(PurchasableVirtualItem pvi)
	{
		LOG("onMarketRefund()");
	}

	public void onItemPurchased(PurchasableVirtualItem pvi, string payload)
	{
		LOG("onItemPurchased() payload="+payload);
	}

	public void onGoodEquipped(EquippableVG good)
	{
		LOG("onGoodEquipped()");
	}

	public void onGoodUnequipped(EquippableVG good)
	{
		LOG("onGoodUnequipped()");
	}

	public void onGoodUpgrade(VirtualGood good, UpgradeVG currentUpgrade)
	{
		LOG("onGoodUpgrade()");
	}

	public void onBillingSupported()
	{
		LOG("onBillingSupported()");
	}

	/// <summary>
	/// Besides logging, this is reported as an initialization error through onInitError.
	/// </summary>
	public void onBillingNotSupported()
	{
		LOG("onBillingNotSupported()");
        if (onInitError != null)
        {
            onInitError("エラー箇所 : onBillingNotSupported()に到達");
        }
    }

	public void onMarketPurchaseStarted(PurchasableVirtualItem pvi)
	{
		if(onMarketPurchaseStartedAction != null)
		{
			onMarketPurchaseStartedAction(pvi);
		}
	}
	public MyInAppPurchase SetOnMarketPurchaseStartedAction(Action<PurchasableVirtualItem> act)
	{
		onMarketPurchaseStartedAction = act;
		return this;
	}

	public void onItemPurchaseStarted(PurchasableVirtualItem pvi)
	{
		LOG("onItemPurchaseStarted()");
	}

	public void onMarketPurchaseCancelled(PurchasableVirtualItem pvi)
	{
		if(onMarketPurchaseCancelledAction != null)
		{
			onMarketPurchaseCancelledAction(pvi);
		}
	}
	public MyInAppPurchase SetOnMarketPurchaseCancelledAction(Action<PurchasableVirtualItem> act)
	{
		onMarketPurchaseCancelledAction = act;
		return this;
	}

	/// <summary>
	/// The callback takes no arguments, so the receiver must read balances itself.
	/// </summary>
	public void onGoodBalanceChanged(VirtualGood good, int balance, int amountAdded)
	{
		if(onGoodBalanceChangedAction != null)
		{
			onGoodBalanceChangedAction();
		}
	}
	public MyInAppPurchase SetOnGoodBalanceChangedAction(Action act)
	{
		onGoodBalanceChangedAction = act;
		return this;
	}

	public void onRestoreTransactionsStarted()
	{
		LOG("onRestoreTransactionsStarted()");
	}

	public void onRestoreTransactionsFinished(bool success)
	{
		LOG("onRestoreTransactionsFinished()");
	}

	public void onIabServiceStarted()
	{
		LOG("onIabServiceStarted()");
	}

	public void onIabServiceStopped()
	{
		LOG("onIabServiceStopped()");
	}



    /// <summary>
    /// Supplies the store definition that SoomlaStore.Initialize registers; the catalog itself is
    /// the static fields below.
    /// </summary>
    public class MyStoreAssets : IStoreAssets
    {
        public MyStoreAssets()
        {
        }

        public int GetVersion()
        {
            return 2;
        }

        public VirtualCurrency[] GetCurrencies()
        {
            // A single currency, which is why the coin property can read Currencies[0].
            return new VirtualCurrency[] { MYCOIN_CURRENCY };
        }

        public VirtualGood[] GetGoods()
        {
            return new VirtualGood[] { BOOST1, BOOST2, BOOST3 };
        }

        public VirtualCurrencyPack[] GetCurrencyPacks()
        {
            // Pack values: COIN_100 gives 100 coins for 100, COIN_300 300 for 200, COIN_500 500
            // for 300, COIN_1000 1000 for 1000, with prices replaced by store details after
            // refresh.
            return new VirtualCurrencyPack[] { COIN_100, COIN_300, COIN_500, COIN_1000 };
        }

        public VirtualCategory[] GetCategories()
        {
            return new VirtualCategory[] { GENERAL_CATEGORY };
        }

        /** Static Final Members **/

        //通貨
        public static VirtualCurrency MYCOIN_CURRENCY = new VirtualCurrency(
            "Coin",                                                                             // Name
            "デフォルトの通貨定義です。",                                      // Description
            "currency_my_coin"                                                                    // Item ID
        );

        //コインパック
        public static VirtualCurrencyPack COIN_100 = new VirtualCurrencyPack(
            "100coin",                                                                          // Name
            "100コインです。",                                                                 // Description
            "nobunaga_item_001",                                                                  // Item ID
            100,                                                                                // Number of currencies in the pack
            MYCOIN_CURRENCY.ItemId,                                                                // The currency associated with this pack
            new PurchaseWithMarket("nobunaga_item_001", 100d)     // Purchase type and value
        );
        /// <summary>
        /// Static initializers run in textual order, so MYCOIN_CURRENCY must stay declared above
        /// the packs and boosts that read its ItemId.
        /// </summary>
        public static VirtualCurrencyPack COIN_300 = new VirtualCurrencyPack(
            "300coin",                                                                          // Name
            "300コインです。",                                                                 // Description
            "nobunaga_item_002",                                                                  // Item ID
            300,                                                                                // Number of currencies in the pack
            MYCOIN_CURRENCY.ItemId,                                                                // The currency associated with this pack
            new PurchaseWithMarket("nobunaga_item_002", 200d)     // Purchase type and value
        );
        public static VirtualCurrencyPack COIN_500 = new VirtualCurrencyPack(
            "500coin",                                                                          // Name
            "500コインです。",                                                                 // Description
            "nobunaga_item_003",                                                                  // Item ID
            500,                                                                                // Number of currencies in the pack
            MYCOIN_CURRENCY.ItemId,                                                                // The currency associated with this pack
            new PurchaseWithMarket("nobunaga_item_003", 300d)     // Purchase type and value
        );
        public static VirtualCurrencyPack COIN_1000 = new VirtualCurrencyPack(
            "1000coin",                                                                         // Name
            "1000コインです。",                                                                // Description
            "nobunaga_item_004",                                                                 // Item ID
            1000,                                                                               // Number of currencies in the pack
            MYCOIN_CURRENCY.ItemId,                                                                // The currency associated with this pack
            new PurchaseWithMarket("nobunaga_item_004", 1000d)     // Purchase type and value
        );

        /// <summary>
        /// Boosts cost 100, 200 and 300 coins; these amounts are what StoreInventory.CanAfford
        /// checks when building the affordability map.
        /// </summary>
        public static VirtualGood BOOST1 = new SingleUseVG(
            "boost1",                                                               // Name
            "ブーストタイプ1",                                                     // Description
            "boost1",                                                               // Item ID
            new PurchaseWithVirtualItem(MYCOIN_CURRENCY.ItemId, 100)   // the way this virtual good is purchased
        );
        public static VirtualGood BOOST2 = new SingleUseVG(
            "boost2",                                                               // Name
            "ブーストタイプ2",                                                     // Description
            "boost2",                                                               // Item ID
            new PurchaseWithVirtualItem(MYCOIN_CURRENCY.ItemId, 200)   // the way this virtual good is purchased
        );
        public static VirtualGood BOOST3 = new SingleUseVG(
            "boost3",                                                               // Name
            "ブーストタイプ3",                                                     // Description
            "boost3",                                                               // Item ID
            new PurchaseWithVirtualItem(MYCOIN_CURRENCY.ItemId, 300)   // the way this virtual good is purchased
        );

        //カテゴリ
        public static VirtualCategory GENERAL_CATEGORY = new VirtualCategory(
            "General", new List<string> { BOOST1.ItemId, BOOST2.ItemId, BOOST3.ItemId }
        );
    }
}
}
