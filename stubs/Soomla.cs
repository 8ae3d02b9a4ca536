// Stand-in for the Soomla Store SDK: only what the project calls. It keeps the catalogue,
// balances (in PlayerPrefs) and rewards, and raises the store events at once. The app store's
// billing is a stand-in too: it answers unpaid, and only a test sets Market.Pays or
// Market.Unreachable.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Soomla
{
    public abstract class Reward
    {
        protected string ID;

        public bool Owned
        {
            get { return PlayerPrefs.GetInt("reward." + ID) == 1; }
        }

        public abstract void Give();
    }

    public class VirtualItemReward : Reward
    {
        string associatedItemId;
        int amount;

        public VirtualItemReward(string id, string name, string associatedItemId, int amount)
        {
            ID = id;
            this.associatedItemId = associatedItemId;
            this.amount = amount;
        }

        public override void Give()
        {
            Soomla.Store.StoreInventory.give(associatedItemId, amount);
            PlayerPrefs.SetInt("reward." + ID, 1);
        }
    }
}

namespace Soomla.Store
{
    public static class Market
    {
        public static bool Pays = false;        // set by a test only: the market charges the player
        public static bool Unreachable = false; // set by a test only: no prices, no billing
    }

    public static class StoreEvents
    {
        /// <summary>
        /// Every event here starts null and is raised with ?., so having no handler is harmless;
        /// Soomla's own StoreEvents start each field as an empty delegate instead.
        /// </summary>
        public static Action OnSoomlaStoreInitialized;
        public static Action<VirtualCurrency, int, int> OnCurrencyBalanceChanged;
        public static Action<VirtualGood, int, int> OnGoodBalanceChanged;
        public static Action<PurchasableVirtualItem, string, Dictionary<string, string>> OnMarketPurchase;
        public static Action<PurchasableVirtualItem> OnMarketPurchaseStarted;
        public static Action<PurchasableVirtualItem> OnMarketPurchaseCancelled;
        public static Action<PurchasableVirtualItem> OnItemPurchaseStarted;
        public static Action<PurchasableVirtualItem, string> OnItemPurchased;
        public static Action<PurchasableVirtualItem> OnMarketRefund;
        public static Action<EquippableVG> OnGoodEquipped;
        public static Action<EquippableVG> OnGoodUnEquipped;
        public static Action<VirtualGood, UpgradeVG> OnGoodUpgrade;
        public static Action OnBillingSupported;
        public static Action OnBillingNotSupported;
        public static Action OnRestoreTransactionsStarted;
        public static Action<bool> OnRestoreTransactionsFinished;
        public static Action<List<MarketItem>> OnMarketItemsRefreshFinished;
        public static Action<string> OnMarketItemsRefreshFailed;
        public static Action OnIabServiceStarted;
        public static Action OnIabServiceStopped;
        public static Action<int> OnUnexpectedStoreError;
    }

    public interface IStoreAssets
    {
        int GetVersion();
        VirtualCurrency[] GetCurrencies();
        VirtualGood[] GetGoods();
        VirtualCurrencyPack[] GetCurrencyPacks();
        VirtualCategory[] GetCategories();
    }

    public class VirtualItemNotFoundException : Exception
    {
        public VirtualItemNotFoundException(string itemId) : base("No virtual item has the ID " + itemId)
        {
        }
    }

    public class VirtualItem
    {
        public string Name;
        public string Description;
        public string ItemId;

        public VirtualItem(string name, string description, string itemId)
        {
            Name = name;
            Description = description;
            ItemId = itemId;
        }

        public string ID
        {
            get { return ItemId; }
        }
    }

    public class VirtualCurrency : VirtualItem
    {
        public VirtualCurrency(string name, string description, string itemId) : base(name, description, itemId)
        {
        }
    }

    public class PurchasableVirtualItem : VirtualItem
    {
        public PurchaseType PurchaseType;

        public PurchasableVirtualItem(string name, string description, string itemId, PurchaseType purchaseType) : base(name, description, itemId)
        {
            PurchaseType = purchaseType;
        }
    }

    public class VirtualCurrencyPack : PurchasableVirtualItem
    {
        public int CurrencyAmount;
        public string CurrencyItemId;

        public VirtualCurrencyPack(string name, string description, string itemId, int currencyAmount, string currencyItemId, PurchaseType purchaseType)
            : base(name, description, itemId, purchaseType)
        {
            CurrencyAmount = currencyAmount;
            CurrencyItemId = currencyItemId;
        }
    }

    public class VirtualGood : PurchasableVirtualItem
    {
        public VirtualGood(string name, string description, string itemId, PurchaseType purchaseType) : base(name, description, itemId, purchaseType)
        {
        }
    }

    public class SingleUseVG : VirtualGood
    {
        public SingleUseVG(string name, string description, string itemId, PurchaseType purchaseType) : base(name, description, itemId, purchaseType)
        {
        }
    }

    public class EquippableVG : VirtualGood
    {
        public EquippableVG(string name, string description, string itemId, PurchaseType purchaseType) : base(name, description, itemId, purchaseType)
        {
        }
    }

    public class UpgradeVG : VirtualGood
    {
        public UpgradeVG(string name, string description, string itemId, PurchaseType purchaseType) : base(name, description, itemId, purchaseType)
        {
        }
    }

    public class VirtualCategory
    {
        public string Name;
        public List<string> GoodItemIds;

        public VirtualCategory(string name, List<string> goodItemIds)
        {
            Name = name;
            GoodItemIds = goodItemIds;
        }
    }

    public abstract class PurchaseType
    {
    }

    public class PurchaseWithVirtualItem : PurchaseType
    {
        public string TargetItemId;
        public int Amount;

        public PurchaseWithVirtualItem(string targetItemId, int amount)
        {
            TargetItemId = targetItemId;
            Amount = amount;
        }
    }

    public class PurchaseWithMarket : PurchaseType
    {
        public MarketItem MarketItem;

        public PurchaseWithMarket(string productId, double price)
        {
            MarketItem = new MarketItem(productId, price);
        }
    }

    public class MarketItem
    {
        public string ProductId;
        public double Price;

        public MarketItem(string productId, double price)
        {
            ProductId = productId;
            Price = price;
        }
    }

    public static class StoreInfo
    {
        public static List<VirtualCurrency> Currencies = new List<VirtualCurrency>();
        public static List<VirtualGood> Goods = new List<VirtualGood>();
        internal static List<VirtualCurrencyPack> CurrencyPacks = new List<VirtualCurrencyPack>();

        internal static VirtualItem item(string itemId)
        {
            VirtualItem found = Currencies.Concat<VirtualItem>(Goods).Concat(CurrencyPacks).FirstOrDefault(i => i.ItemId == itemId);
            if (found == null)
            {
                throw new VirtualItemNotFoundException(itemId);
            }
            return found;
        }
    }

    public static class SoomlaStore
    {
        public static void Initialize(IStoreAssets storeAssets)
        {
            StoreInfo.Currencies = storeAssets.GetCurrencies().ToList();
            StoreInfo.Goods = storeAssets.GetGoods().ToList();
            StoreInfo.CurrencyPacks = storeAssets.GetCurrencyPacks().ToList();
            StoreEvents.OnSoomlaStoreInitialized?.Invoke();
        }

        public static void StartIabServiceInBg()
        {
            if (Market.Unreachable)
            {
                StoreEvents.OnBillingNotSupported?.Invoke();
                return;
            }
            StoreEvents.OnIabServiceStarted?.Invoke();
            StoreEvents.OnBillingSupported?.Invoke();
        }

        public static void RefreshMarketItemsDetails()
        {
            if (Market.Unreachable)
            {
                StoreEvents.OnMarketItemsRefreshFailed?.Invoke("the market could not be reached");
                return;
            }
            // The stand-in market answers each product with the price that the catalogue gives it.
            StoreEvents.OnMarketItemsRefreshFinished?.Invoke(StoreInfo.CurrencyPacks.Select(p => p.PurchaseType).OfType<PurchaseWithMarket>()
                .Select(m => new MarketItem(m.MarketItem.ProductId, m.MarketItem.Price)).ToList());
        }
    }

    public static class StoreInventory
    {
        public static int GetItemBalance(string itemId)
        {
            return PlayerPrefs.GetInt("balance." + StoreInfo.item(itemId).ItemId);
        }

        public static bool CanAfford(string itemId)
        {
            PurchaseWithVirtualItem price = ((PurchasableVirtualItem)StoreInfo.item(itemId)).PurchaseType as PurchaseWithVirtualItem;
            return price == null || GetItemBalance(price.TargetItemId) >= price.Amount;
        }

        public static void BuyItem(string itemId)
        {
            PurchasableVirtualItem item = (PurchasableVirtualItem)StoreInfo.item(itemId);
            PurchaseWithVirtualItem price = item.PurchaseType as PurchaseWithVirtualItem;
            if (price != null)
            {
                if (!CanAfford(itemId))
                {
                    // Too few coins throws InvalidOperationException in this stub, where Soomla
                    // throws its own InsufficientFundsException.
                    throw new InvalidOperationException("Not enough " + price.TargetItemId + " to buy " + itemId);
                }
                StoreEvents.OnItemPurchaseStarted?.Invoke(item);
                give(price.TargetItemId, -price.Amount);
            }
            else
            {
                StoreEvents.OnMarketPurchaseStarted?.Invoke(item);
                if (!Market.Pays)
                {
                    StoreEvents.OnMarketPurchaseCancelled?.Invoke(item);
                    return;
                }
                StoreEvents.OnMarketPurchase?.Invoke(item, "", new Dictionary<string, string>());
            }
            give(itemId, 1);
            StoreEvents.OnItemPurchased?.Invoke(item, "");
        }

        // Adds to a balance and raises its event; a currency pack adds its coins to its currency.
        internal static void give(string itemId, int amount)
        {
            VirtualItem item = StoreInfo.item(itemId);
            VirtualCurrencyPack pack = item as VirtualCurrencyPack;
            if (pack != null)
            {
                give(pack.CurrencyItemId, pack.CurrencyAmount * amount);
                return;
            }
            int balance = GetItemBalance(itemId) + amount;
            PlayerPrefs.SetInt("balance." + itemId, balance);
            if (item is VirtualCurrency)
            {
                StoreEvents.OnCurrencyBalanceChanged?.Invoke((VirtualCurrency)item, balance, amount);
            }
            else
            {
                StoreEvents.OnGoodBalanceChanged?.Invoke((VirtualGood)item, balance, amount);
            }
        }
    }
}
