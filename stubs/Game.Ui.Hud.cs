// Stand-in for Valheim's HUD and menus: Hud (+BuildUi, BuildUiPieceButton), MessageHud, Localization, FejdStartup, UnifiedPopup, PopupBase, WarningPopup, ZInput, Utils.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static System.Runtime.CompilerServices.MethodImplOptions;

public partial class Hud
{
    public static Hud instance;
    public BuildUi m_buildUi;
    public RectTransform m_pieceInfo;
    public TMP_Text m_buildSelection;
    public GameObject[] m_requirementItems;

    public static Hud CreateForWorld() => UiBuild.Canvas<Hud>();

    private void Awake()
    {
        instance = this;
        var frame = UiBuild.Place(UiBuild.Rect("BuildHud", transform), 560, 100, 800, 500);
        m_buildUi = frame.gameObject.AddComponent<BuildUi>();
        var bkg = UiBuild.Stretch(UiBuild.Panel("Bkg", frame).rectTransform, 20);
        m_buildUi.m_tabContainer = UiBuild.Place(UiBuild.Rect("Tabs", bkg), 10, 10, 740, 40);
        UiBuild.Text("Tab", m_buildUi.m_tabContainer, "Misc");
        m_buildUi.m_pieceView = UiBuild.Place(UiBuild.Rect("PieceView", bkg), 10, 60, 740, 300);
        m_buildUi.m_tagListContainer = UiBuild.Place(UiBuild.Rect("Tags", bkg), 10, 370, 740, 30);
        m_pieceInfo = UiBuild.Place(UiBuild.Rect("PieceInfo", transform), 560, 620, 800, 150);
        m_buildSelection = UiBuild.Place(UiBuild.Text("Name", m_pieceInfo, "").rectTransform, 0, 0, 800, 30).GetComponent<TMP_Text>();
        m_requirementItems = new GameObject[4];
        for (int i = 0; i < 4; i++)
        {
            var req = UiBuild.Place(UiBuild.Rect("Requirement" + i, m_pieceInfo), i * 78, 34, 72, 110);
            UiBuild.Place(UiBuild.Rect("res_icon", req, typeof(Image)), 4, 0, 64, 64);
            UiBuild.Place(UiBuild.Text("res_name", req, "").rectTransform, 0, 64, 72, 22);
            UiBuild.Place(UiBuild.Text("res_amount", req, "").rectTransform, 0, 86, 72, 22);
            m_requirementItems[i] = req.gameObject;
        }
        frame.gameObject.SetActive(false);
        m_pieceInfo.gameObject.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsPieceSelectionVisible() => instance && instance.m_buildUi && instance.m_buildUi.gameObject.activeSelf;

    private void Update()
    {
        var player = Player.m_localPlayer;
        bool place = player && !player.IsDead() && player.InPlaceMode();
        m_buildUi.gameObject.SetActive(place);
        m_pieceInfo.gameObject.SetActive(place);
        if (!place) return;
        m_buildUi.UpdatePieces(player.m_buildPieces ?? new List<Piece>());
        var piece = player.GetSelectedPiece();
        if (piece) SetupPieceInfo(piece);
        else m_pieceInfo.gameObject.SetActive(false);
    }

    [MethodImpl(NoInlining)]
    public void SetupPieceInfo(Piece piece)
    {
        var player = Player.m_localPlayer;
        m_buildSelection.text = piece ? UiBuild.L(piece.m_name) : "";
        for (int i = 0; i < m_requirementItems.Length; i++)
            m_requirementItems[i].SetActive(piece && player && i < piece.m_resources.Length
                && InventoryGui.SetupRequirement(m_requirementItems[i].transform, piece.m_resources[i], player, false, 0, 1));
    }
}

public partial class BuildUi
{
    public RectTransform m_tabContainer, m_pieceView, m_tagListContainer;
    public List<BuildUiPieceButton> m_buttons = new();

    public void UpdatePieces(List<Piece> pieces)
    {
        if (!pieces.SequenceEqual(m_buttons.Select(b => b.Piece)))
        {
            foreach (var b in m_buttons) Destroy(b.gameObject);
            m_buttons.Clear();
            foreach (var p in pieces)
            {
                var img = UiBuild.Panel("Piece_" + p.name, m_pieceView);
                UiBuild.Place(img.rectTransform, m_buttons.Count * 74, 0, 70, 70);
                var icon = UiBuild.Stretch(UiBuild.Rect("icon", img.transform, typeof(Image)), 4).GetComponent<Image>();
                var b = img.gameObject.AddComponent<BuildUiPieceButton>();
                b.m_icon = icon; b.Piece = p;
                img.gameObject.AddComponent<Button>().targetGraphic = img;
                m_buttons.Add(b);
            }
        }
        foreach (var b in m_buttons) b.UpdateRequirements();
    }
}

public partial class BuildUiPieceButton
{
    public Piece Piece { get; set; }
    public Image m_icon;
    public bool m_available;

    public void UpdateRequirements()
    {
        var player = Player.m_localPlayer;
        m_available = Piece && player && player.HaveRequirements(Piece, Player.RequirementMode.CanBuild);
        m_icon.sprite = Piece ? Piece.m_icon : null;
        m_icon.color = m_available ? Color.white : new Color(1, 0, 1, .5f);
    }
}

public partial class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;

    public static MessageHud Create() => new GameObject("MessageHud", typeof(RectTransform)).AddComponent<MessageHud>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool notify = false, bool localize = true)
    {
        var msg = localize ? UiBuild.L(text) : text;
        if (amount > 1) msg += " x" + amount;
        // Only writes the text to the console and ignores type, icon and notify, whereas the
        // game's MessageHud shows the message on screen.
        Console.WriteLine("message: " + msg);
    }
}

public partial class Localization
{
    public static Localization instance { get; private set; }
    string m_language = "English";
    static readonly Dictionary<string, (string en, string ru)> Words = new()
    {
        ["item_wood"] = ("Wood", "Дерево"), ["item_stone"] = ("Stone", "Камень"), ["item_resin"] = ("Resin", "Смола"),
        ["item_coal"] = ("Coal", "Уголь"), ["item_copperore"] = ("Copper ore", "Медная руда"), ["item_copper"] = ("Copper", "Медь"),
        ["item_meat_raw"] = ("Raw meat", "Сырое мясо"), ["item_meat_cooked"] = ("Cooked meat", "Жареное мясо"),
        ["item_arrow_wood"] = ("Wood arrow", "Деревянная стрела"), ["item_club"] = ("Club", "Дубина"), ["item_hammer"] = ("Hammer", "Молот"),
        ["piece_woodwall"] = ("Wood wall", "Деревянная стена"), ["piece_chest_wood"] = ("Chest", "Сундук"),
        ["piece_workbench"] = ("Workbench", "Верстак"), ["piece_smelter"] = ("Smelter", "Плавильня"), ["piece_tombstone"] = ("Tombstone", "Надгробие"),
        ["piece_cookingstation"] = ("Cooking station", "Вертел"), ["piece_guardstone"] = ("Ward", "Охранный камень"),
        ["msg_missingrequirement"] = ("Missing requirements", "Не хватает ресурсов"), ["inventory_full"] = ("Inventory full", "Инвентарь полон"),
        ["msg_stackall"] = ("Items stacked:", "Сложено предметов:"), ["msg_noroom"] = ("Inventory full", "Инвентарь полон"),
        ["msg_cantdrop"] = ("Can't drop that", "Нельзя выбросить"), ["msg_privatezone"] = ("Private zone", "Частная зона"),
    };

    public static Localization Create(string language = "English") => instance = new Localization { m_language = language };
    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;

    /// <summary>
    /// Only $ tokens found in the small fixed table are replaced: Russian text is used only for the
    /// exact language "Russian" and English for any other, and unknown tokens stay as written. The
    /// game's Localization loads full translation tables for many languages.
    /// </summary>
    public string Localize(string text) => text == null ? null : Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m =>
        Words.TryGetValue(m.Groups[1].Value.ToLowerInvariant(), out var w) ? (m_language == "Russian" ? w.ru : w.en) : m.Value);
}

public partial class FejdStartup
{
    public static FejdStartup instance;
    public GameObject m_mainMenu;

    public static FejdStartup CreateForMenu() => UiBuild.Canvas<FejdStartup>();

    private void Awake()
    {
        instance = this;
        m_mainMenu = UiBuild.Stretch(UiBuild.Rect("MainMenu", transform)).gameObject;
        UiBuild.Place(UiBuild.Text("Title", m_mainMenu.transform, "Valheim").rectTransform, 760, 100, 400, 60);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(NoInlining)]
    private void Update() { }
}

public partial class PopupBase { }

public partial class WarningPopup
{
    public string headerText, bodyText;
    public Action okCallback;
    public bool localizeText;
    public WarningPopup(string header, string text, Action okCallback, bool localizeText = true)
    { headerText = header; bodyText = text; this.okCallback = okCallback; this.localizeText = localizeText; }
}

public partial class UnifiedPopup
{
    public static UnifiedPopup instance;
    public static readonly Stack<PopupBase> popupStack = new();
    public GameObject popupUIParent, fullScreenBackgroundCover;
    public TMP_Text headerText, bodyText;
    public Button buttonCenter;
    public bool m_focused;

    public static UnifiedPopup CreateForMenu() => UiBuild.Canvas<UnifiedPopup>();

    private void Awake()
    {
        instance = this;
        popupStack.Clear();
        fullScreenBackgroundCover = UiBuild.Stretch(UiBuild.Panel("fullScreenBackgroundCover", transform).rectTransform).gameObject;
        fullScreenBackgroundCover.SetActive(false);
        var panel = UiBuild.Place(UiBuild.Panel("Popup", transform).rectTransform, 610, 290, 700, 500);
        popupUIParent = panel.gameObject;
        headerText = UiBuild.Place(UiBuild.Text("headerText", panel, "").rectTransform, 0, 10, 700, 50).GetComponent<TMP_Text>();
        bodyText = UiBuild.Place(UiBuild.Text("bodyText", panel, "").rectTransform, 20, 70, 660, 330).GetComponent<TMP_Text>();
        buttonCenter = UiBuild.Button("buttonCenter", panel, "OK", null);
        UiBuild.Place((RectTransform)buttonCenter.transform, 250, 420, 200, 50);
        popupUIParent.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) { instance = null; popupStack.Clear(); } }

    public static bool IsAvailable() => instance;
    public static bool IsVisible() => IsAvailable() && popupStack.Count > 0 && instance.popupUIParent.activeSelf;
    public static void SetFocus() { if (IsAvailable()) instance.m_focused = true; }

    public static void Push(PopupBase popup)
    {
        if (!IsAvailable()) return;
        popupStack.Push(popup);
        instance.Show(popup);
    }

    public static void Pop()
    {
        if (!IsAvailable() || popupStack.Count == 0) return;
        popupStack.Pop();
        if (popupStack.Count > 0) instance.Show(popupStack.Peek());
        else instance.Hide();
    }

    [MethodImpl(NoInlining)]
    private void Show(PopupBase popup)
    {
        var w = popup as WarningPopup;
        headerText.text = w == null ? "" : w.localizeText ? UiBuild.L(w.headerText) : w.headerText;
        bodyText.text = w == null ? "" : w.localizeText ? UiBuild.L(w.bodyText) : w.bodyText;
        // Only a WarningPopup fills in the header and body, and the single button is always
        // labelled OK, whereas the game's UnifiedPopup also shows other popup kinds with left and
        // right buttons.
        buttonCenter.GetComponentInChildren<TMP_Text>(true).text = "OK";
        buttonCenter.onClick = new Button.ButtonClickedEvent();
        buttonCenter.onClick.AddListener(() => w?.okCallback?.Invoke());
        popupUIParent.SetActive(true);
    }

    [MethodImpl(NoInlining)]
    private void Hide()
    {
        popupUIParent.SetActive(false);
        fullScreenBackgroundCover.SetActive(false);
        m_focused = false;
    }
}

public static partial class ZInput
{
    public static readonly HashSet<KeyCode> HeldKeys = new();
    /// <summary>
    /// Only reports keys added to HeldKeys and ignores logWarning, whereas the game's ZInput reads
    /// the live input devices.
    /// </summary>
    public static bool GetKey(KeyCode key, bool logWarning = true) => HeldKeys.Contains(key);
}

public static partial class Utils
{
    public static void ClampUIToScreen(RectTransform transform)
    {
        var c = new Vector3[4];
        transform.GetWorldCorners(c);
        // Clamps against a fixed 1920 by 1080 area, whereas the game clamps against the actual
        // screen width and height.
        var screen = new Rect(0, 0, 1920, 1080);
        float dx = c[0].x < screen.xMin ? screen.xMin - c[0].x : c[2].x > screen.xMax ? screen.xMax - c[2].x : 0;
        float dy = c[0].y < screen.yMin ? screen.yMin - c[0].y : c[2].y > screen.yMax ? screen.yMax - c[2].y : 0;
        transform.position += new Vector3(dx, dy, 0);
    }
}
