using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The shop, over whatever screen the party is on: BUY lists the machine's stock, SELL the
/// party's bag, EXIT (or Cancel) leaves. The stock is a <see cref="ShopStock"/>, either the
/// floor's (a map store) or a room object's own; the sheet is a <see cref="ShopScreenView"/>.
/// A HUD pack with its own "shop" screen takes the sheet's place and drives the same buying
/// and selling through here.
/// </summary>
public class ShopMenu : MonoBehaviour
{
    public static ShopMenu Instance { get; private set; }

    private const int SortingOrder = 800;
    private static readonly Color Backdrop = new Color(0f, 0f, 0f, 0.92f);

    private const string Greeting = "Welcome! Have a look around.";
    private const string BuyLine = "What would you like?";
    private const string SellLine = "What are you selling?";
    private const string ThanksLine = "Thank you!";
    private const string SoldLine = "Pleasure doing business.";
    private const string SoldOut = "SOLD OUT";
    private const string NothingToSell = "NOTHING TO SELL";

    /// <summary>Raised once each time the shop closes.</summary>
    public event Action Hidden;

    public bool IsShowing { get; private set; }

    /// <summary>The shop sheet; null until the shop first opens on it.</summary>
    public ShopScreenView View { get; private set; }

    /// <summary>The stock on offer while the shop is open.</summary>
    public ShopStock Stock { get; private set; }

    /// <summary>Whether a pack's shop screen is on its SELL tab.</summary>
    public bool PackSellTab { get; private set; }

    /// <summary>The shopkeeper's last line, for a pack's shop screen.</summary>
    public string PackLine { get; private set; } = string.Empty;

    private Canvas canvas;
    private UiScreen packScreen;
    private bool buying = true;
    private bool holdsFocus;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
        if (packScreen != null) packScreen.Close();
    }

    /// <summary>Opens on the floor's stock from a shop pool (a map store).</summary>
    public void ShowForPool(string poolId)
    {
        Show(ShopStock.ForPool(poolId));
    }

    /// <summary>Opens on a room object's own stock (a field shop).</summary>
    public void ShowForShop(RoomObjectInstance shop)
    {
        Show(ShopStock.ForShop(shop));
    }

    private void Show(ShopStock stock)
    {
        if (!gameObject.activeSelf) gameObject.SetActive(true);
        Stock = stock;
        bool reopening = IsShowing;
        IsShowing = true;
        if (!reopening) UiSounds.Open();
        TutorialTips.OnShopOpened();

        if (UiGame.PackReplaces("shop"))
        {
            if (packScreen == null)
            {
                PackSellTab = false;
                PackLine = Greeting;
                packScreen = UiHost.Current.OpenScreen("shop", transform, SortingOrder);
                if (packScreen != null)
                {
                    UiScreen opened = packScreen;
                    packScreen.Closed += () => OnPackClosed(opened);
                }
            }
            if (packScreen != null)
            {
                UiHost.FireAll("SHOP_CHANGED");
                return;
            }
        }

        EnsureView();
        canvas.gameObject.SetActive(true);
        if (!holdsFocus)
        {
            FieldCursorNavigator.Instance.PushFocus(this);
            holdsFocus = true;
        }
        View.SetGold(Gold);
        ShowTab(true, null);
        View.Say(Greeting);
    }

    /// <summary>The stock, in the category windows.</summary>
    public void ShowBuyTab()
    {
        if (!IsShowing) return;
        if (View != null && packScreen == null) ShowTab(true, BuyLine);
        else PackTab(false);
    }

    /// <summary>The party's bag, in the same windows, at what the shop pays.</summary>
    public void ShowSellTab()
    {
        if (!IsShowing) return;
        if (View != null && packScreen == null) ShowTab(false, SellLine);
        else PackTab(true);
    }

    private void PackTab(bool sell)
    {
        PackSellTab = sell;
        PackLine = sell ? SellLine : BuyLine;
        UiHost.FireAll("SHOP_CHANGED");
    }

    /// <summary>
    /// Buys the stock line at <paramref name="index"/> for <paramref name="price"/>; the
    /// shopkeeper thanks the party or says why not.
    /// </summary>
    public void TryBuyItem(string itemId, int price, int index)
    {
        if (!IsShowing || Stock == null) return;
        ShopStock.Purchase result = Stock.TryBuy(itemId, price, index);
        string line;
        if (result == ShopStock.Purchase.Bought)
        {
            line = ThanksLine;
        }
        else
        {
            UiSounds.Error();
            line = ShopStock.RefusalLine(result) ?? "That isn't for sale.";
        }
        Said(line);
        if (View != null && packScreen == null && buying) Repopulate();
    }

    /// <summary>Sells one of the party's <paramref name="itemId"/> at its sell price.</summary>
    public void TrySellItem(string itemId)
    {
        if (!IsShowing) return;
        if (ShopStock.Sell(itemId))
        {
            Said(SoldLine);
        }
        else
        {
            UiSounds.Error();
            Said("I can't take that.");
        }
        if (View != null && packScreen == null && !buying) Repopulate();
    }

    /// <summary>Closes the shop and gives the screen beneath its input back.</summary>
    public void Hide()
    {
        if (!IsShowing) return;
        IsShowing = false;
        Stock = null;
        if (packScreen != null)
        {
            UiScreen closing = packScreen;
            packScreen = null;
            closing.Close();
        }
        if (View != null) View.ClearDetail();
        if (canvas != null) canvas.gameObject.SetActive(false);
        ReleaseFocus();
        UiSounds.Close();
        Hidden?.Invoke();
    }

    private void OnPackClosed(UiScreen screen)
    {
        // A pack screen closing by itself (its own EXIT) closes the shop too.
        if (packScreen != screen) return;
        packScreen = null;
        Hide();
    }

    private void Update()
    {
        if (!IsShowing || packScreen != null || !holdsFocus) return;
        if (!FieldCursorNavigator.HasInstance || !FieldCursorNavigator.Instance.HasFocus(this)) return;
        var keys = KeyBindingManager.Instance;
        if (keys != null && keys.IsPressed(KeyBindingManager.GameAction.Cancel)) Hide();
    }

    private static int Gold => ExpeditionState.Instance != null ? ExpeditionState.Instance.Gold : 0;

    private void Said(string line)
    {
        PackLine = line;
        if (View != null && packScreen == null)
        {
            View.Say(line);
            View.SetGold(Gold);
        }
        else
        {
            UiHost.FireAll("SHOP_CHANGED");
        }
    }

    private void EnsureView()
    {
        if (View != null) return;
        canvas = CodeUIBuilder.CreateCanvas(transform, "ShopCanvas", SortingOrder);
        var backdrop = CodeUIBuilder.CreatePanel(canvas.transform, "Backdrop", Backdrop, true, true);
        CodeUIBuilder.AddHoverBlocker(backdrop);
        View = ShopScreenView.Build(canvas.transform, ShowBuyTab, ShowSellTab, Hide);
    }

    private void ShowTab(bool buy, string line)
    {
        buying = buy;
        View.SetTab(buy);
        Populate();
        if (line != null) View.Say(line);
        Focus(null, -1);
    }

    /// <summary>The rows again after a sale, the cursor kept in the window it was in.</summary>
    private void Repopulate()
    {
        ShopRow held = View.HoveredRow;
        ShopCategoryWindow window = held != null ? held.Window : null;
        int index = window != null ? window.Rows.ToList().IndexOf(held) : -1;
        ShopCategory? category = window != null ? window.Category : (ShopCategory?)null;
        Populate();
        View.SetGold(Gold);
        View.ClearDetailUnlessListed();
        Focus(category, index);
    }

    private void Populate()
    {
        if (buying)
        {
            int gold = Gold;
            View.Populate(Stock != null ? Stock.BuyRows() : new List<ShopRowData>(), SoldOut, OnRowPressed,
                row => row.Price > gold || ShopStock.AlreadyOwned(row.Item));
        }
        else
        {
            var rows = new List<ShopRowData>();
            foreach (InventorySlot slot in ShopStock.Sellable())
            {
                ItemJson item = GameDatabase.Instance.Get<ItemJson>(slot.itemId);
                if (item != null) rows.Add(new ShopRowData(slot.itemId, item, item.sellPrice, -1, slot.count));
            }
            View.Populate(rows, NothingToSell, OnRowPressed, null);
        }
    }

    private void OnRowPressed(ShopRow row)
    {
        if (row == null) return;
        if (buying) TryBuyItem(row.ItemId, row.Price, row.StockIndex);
        else TrySellItem(row.ItemId);
    }

    /// <summary>
    /// Hands the cursor the commands and every row, and rests it on a row of
    /// <paramref name="category"/> near <paramref name="index"/>, else the first row, else BUY.
    /// </summary>
    private void Focus(ShopCategory? category, int index)
    {
        var navigator = FieldCursorNavigator.Instance;
        if (navigator == null || !navigator.HasFocus(this)) return;
        List<ShopRow> rows = View.AllRows.ToList();
        var targets = new List<MonoBehaviour>();
        targets.AddRange(View.Commands);
        targets.AddRange(rows);
        navigator.SetHoverTargets(targets);

        MonoBehaviour target = null;
        if (category.HasValue)
        {
            IReadOnlyList<ShopRow> same = View.Window(category.Value).Rows;
            if (same.Count > 0) target = same[Mathf.Clamp(index, 0, same.Count - 1)];
        }
        if (target == null) target = rows.FirstOrDefault();
        if (target == null) target = buying ? View.BuyCommand : View.SellCommand;
        navigator.ForceHover(target, true);
    }

    private void ReleaseFocus()
    {
        if (!holdsFocus) return;
        holdsFocus = false;
        if (FieldCursorNavigator.HasInstance) FieldCursorNavigator.Instance.ReleaseFocusOwnedBy(this);
    }
}
