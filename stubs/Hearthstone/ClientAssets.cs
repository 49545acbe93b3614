// Not a client class: the stand-in's own asset catalog, written for this project. The client
// loads its widgets and prefabs from asset bundles by asset string; here each asset the plugin
// instantiates is built as a small object tree holding just the objects and components that the
// plugin looks up by name or type, with blank art (flat quads, blank textures). Every tree lies
// in its local X-Z plane facing +Y, as the client's UI faces its camera above it: X across, Z up
// the screen. A tree is made inactive so that its fields are set before its scripts wake; the
// loader or the widget that asked for it wakes it where it is put.
//
// The trees:
// - BaconStatsButton (widget): UIBButton, Clickable ("released": the lobby's stats page) and
//   VisualController on its root, with Button_mesh and its label UberText.
// - InfoButton (widget): UIBButton and Clickable ("released": the lobby's help) on its root, with
//   InfoButton_mesh.
// - BaconStatsFrame_PC (widget, first state HIDE; SHOW and HIDE show and hide it): PCStatPopupFrame/
//   Plane (the shadow), Header with UberText_HeaderText and Frame (texture "Bacon_StatsFrame"),
//   BackButton (UIBButton, Clickable "released": HIDE), ScrollArea (UIBScrollable, ScrollBounds)
//   holding BaconStatsContents: PageBg (Tile9Mesh), StatItems, HeroStats and GameHistories with
//   HeaderBg, PaperBg (Tile9Mesh) and the past-game widgets GameHistory1 and GameHistory2.
// - BaconPastGameStats_PC (widget, one past game): RosterBg, TitleText, Reward, HeroBuddy,
//   AnomalySpace, Hero1 (card "Hero"; NameWrapper, HeroPower_Parent, Name_Background,
//   NonFavorite_Name_Background), HeroName (UberText), MinionParent/Minion1..7 (cards
//   "Minions[i]"), HeroPower (card) holding "Dual HeroPower" (card), Trinket1 and Trinket2
//   (cards, BaconTrinketWidget, Card_InPlay_Trinket_Sheathe, LockIcon), and the hidden big cards
//   HeroPowerBigCard, DualHeroPowerBigCard, Trinket1BigCard, Trinket2BigCard, MinionBigCard1..7
//   (cards, TokyoDriftOnActivate) that show while the mouse is over their part.
// - OptionsMenu (prefab): OptionsMenu with its graphics-quality DropdownControl (box mesh, Label,
//   DropdownButton, SelectedItem, DropdownMenu with DropdownTop/Middle/Bottom, MenuItems and the
//   item template, CancelCatcher).
// - OptionsMenu_Sound_phone (prefab): OptionFrame, Header/UberText, RestoreDefaultButton,
//   MasterVolume (ScrollbarControl) and MasterVolumeLabel, MusicVolume, DialogVolume,
//   SoundEffectsVolume, AmbientVolume, MonoSoundCheckbox (CheckBox), Button_left/ButtonText_left,
//   Button_right/ButtonText_right.
// - Card actors (Card_Hand_Ally, _Ability, _Weapon, _Hero, _HeroPower, their _Premium forms, and
//   Card_Hidden): Actor with CardMesh, FrameMesh, ManaGem with CostText, NameText, PowersText,
//   AttackText, HealthText, TavernTier.
// - TooltipPanel (prefab): TooltipPanel with Background, Name and Body.
// - StarIcon.png (texture): blank, 128 x 128.
using System;
using System.Collections.Generic;
using Hearthstone.UI;
using UnityEngine;

internal static class ClientAssets
{
    public const string BaconStatsButton = "BaconStatsButton.prefab:4d2c7a9e1f3b45c8a06e9d1b2f7c3a58";
    public const string BaconStatsFrame = "BaconStatsFrame_PC.prefab:b81e4f26c9d04a7e93f5a1c8d2e6b047";
    public const string BaconPastGameStats = "BaconPastGameStats_PC.prefab:7f3a95c2e8b14d6fa2c0e9b7d4f18a36";
    public const string InfoButton = "InfoButton.prefab:8e5dfa80406cb834aa17883b26045ddd";
    public const string OptionsMenu = "OptionsMenu.prefab:a6e5621068fd7c8429475b3e1a1aa991";
    public const string SoundMenu = "OptionsMenu_Sound_phone.prefab:67dc77661d359d84ea46fbe496ee81d7";
    public const string CardHidden = "Card_Hidden.prefab:1a94649d257bc284ca6e2962f634a8b9";
    public const string CardHandAlly = "Card_Hand_Ally.prefab:c4e81f0a7b2d49e6a5f3c8d1e0b94a27";
    public const string CardHandAbility = "Card_Hand_Ability.prefab:3b9d6e2f8a1c47d0b5e4f9a2c7d18e63";
    public const string CardHandWeapon = "Card_Hand_Weapon.prefab:e07a4c9b2f5d48a1c6b3e8f0d9a27c54";
    public const string CardHandHero = "Card_Hand_Hero.prefab:5a8f1d3c6e9b42f7a0d4c2e8b1f6a973";
    public const string CardHandHeroPower = "Card_Hand_HeroPower.prefab:92c6e0f4a7d3418bb5e2d9c1f8a04e6b";
    public const string TooltipPanel = "TooltipPanel.prefab:f1b7d4a09c2e46e3a8d5b0c7e9f2a164";
    public const string StarIcon = "StarIcon.png:966599a9bd4f8d4468c07cbca2bf67ab";

    // Texture assets: their name and size; the pixels are blank.
    private static readonly Dictionary<string, (string name, int width, int height)> s_textureAssets =
        new Dictionary<string, (string, int, int)>
    {
        { StarIcon, ("StarIcon", 128, 128) },
    };
    private static readonly Dictionary<string, Texture2D> s_textures = new Dictionary<string, Texture2D>();

    private static readonly Dictionary<string, Func<GameObject>> s_builders = new Dictionary<string, Func<GameObject>>
    {
        { BaconStatsButton, BuildStatsButton },
        { BaconStatsFrame, BuildStatsFrame },
        { BaconPastGameStats, BuildPastGame },
        { InfoButton, BuildInfoButton },
        { OptionsMenu, BuildOptionsMenu },
        { SoundMenu, BuildSoundMenu },
        { CardHidden, () => BuildCard("Card_Hidden", false, true) },
        { CardHandAlly, () => BuildCard("Card_Hand_Ally", true, false) },
        { CardHandAbility, () => BuildCard("Card_Hand_Ability", false, false) },
        { CardHandWeapon, () => BuildCard("Card_Hand_Weapon", false, false) },
        { CardHandHero, () => BuildCard("Card_Hand_Hero", false, false) },
        { CardHandHeroPower, () => BuildCard("Card_Hand_HeroPower", false, false) },
        { Premium(CardHandAlly), () => BuildCard("Card_Hand_Ally_Premium", true, false) },
        { Premium(CardHandAbility), () => BuildCard("Card_Hand_Ability_Premium", false, false) },
        { Premium(CardHandWeapon), () => BuildCard("Card_Hand_Weapon_Premium", false, false) },
        { Premium(CardHandHero), () => BuildCard("Card_Hand_Hero_Premium", false, false) },
        { Premium(CardHandHeroPower), () => BuildCard("Card_Hand_HeroPower_Premium", false, false) },
        { TooltipPanel, BuildTooltip },
    };

    private static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();
    private static readonly Dictionary<string, Material> s_materials = new Dictionary<string, Material>();
    private static GameObject s_prefabRoot;

    /// <summary>The golden form of a card prefab: the same asset string with "_Premium" after
    /// its name.</summary>
    public static string Premium(string asset)
    {
        var dot = asset.IndexOf(".prefab", StringComparison.Ordinal);
        return dot < 0 ? asset : asset.Substring(0, dot) + "_Premium" + asset.Substring(dot);
    }

    /// <summary>The loaded texture asset, one for the session; null when there is no such
    /// texture.</summary>
    public static Texture2D Texture(string asset)
    {
        if (asset == null || !s_textureAssets.TryGetValue(asset, out var info)) return null;
        if (s_textures.TryGetValue(asset, out var texture) && texture != null) return texture;
        texture = new Texture2D(info.width, info.height) { name = info.name };
        s_textures[asset] = texture;
        return texture;
    }

    /// <summary>A new, inactive tree of the asset; null when there is no such asset.</summary>
    public static GameObject Build(string asset)
    {
        if (asset == null || !s_builders.TryGetValue(asset, out var build)) return null;
        return build();
    }

    /// <summary>The asset's loaded prefab: one inactive tree kept for the session.</summary>
    public static GameObject Prefab(string asset)
    {
        if (asset == null) return null;
        if (s_prefabs.TryGetValue(asset, out var prefab) && prefab != null) return prefab;
        prefab = Build(asset);
        if (prefab == null) return null;
        if (s_prefabRoot == null)
        {
            s_prefabRoot = new GameObject("LoadedPrefabs");
            s_prefabRoot.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(s_prefabRoot);
        }
        prefab.transform.SetParent(s_prefabRoot.transform, false);
        s_prefabs[asset] = prefab;
        return prefab;
    }

    // ---- Parts ----

    private static GameObject Root(string name, int layer)
    {
        var go = new GameObject(name) { layer = layer };
        go.SetActive(false);
        return go;
    }

    internal static Transform Node(string name, Transform parent, Vector3 at)
    {
        var go = new GameObject(name) { layer = parent != null ? parent.gameObject.layer : 0 };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        return go.transform;
    }

    /// <summary>A blank material with a blank texture of that name, shared by every part that
    /// uses the same art.</summary>
    internal static Material Blank(string texture, int width = 64, int height = 64)
    {
        if (s_materials.TryGetValue(texture, out var material) && material != null) return material;
        material = new Material(Shader.Find("Hearthstone/Unlit")) { name = texture };
        material.mainTexture = new Texture2D(width, height) { name = texture };
        s_materials[texture] = material;
        return material;
    }

    /// <summary>A flat quad, width across X and depth along Z, facing +Y; its mesh is named
    /// after the object.</summary>
    internal static GameObject Quad(string name, Transform parent, Vector3 at, float width, float depth, Material material)
    {
        var go = Node(name, parent, at).gameObject;
        float x = width / 2f, z = depth / 2f;
        var mesh = new Mesh { name = name };
        mesh.vertices = new[] { new Vector3(-x, 0f, -z), new Vector3(x, 0f, -z), new Vector3(-x, 0f, z), new Vector3(x, 0f, z) };
        mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
        mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
        return go;
    }

    /// <summary>An orthographic camera above the parent, looking down on its X-Z plane and
    /// drawing the parent's layer.</summary>
    internal static Camera TopDownCamera(string name, Transform parent, float height, float size, float depth)
    {
        var t = Node(name, parent, new Vector3(0f, height, 0f));
        t.localRotation = Quaternion.Euler(90f, 0f, 0f);
        var camera = t.gameObject.AddComponent<Camera>();
        camera.orthographic = true;
        camera.orthographicSize = size;
        camera.cullingMask = 1 << parent.gameObject.layer;
        camera.depth = depth;
        return camera;
    }

    /// <summary>A widget instance of the asset, named and placed under the parent, on its layer.</summary>
    internal static WidgetInstance Widget(string asset, string name, Transform parent, Vector3 at)
    {
        var widget = WidgetInstance.Create(asset);
        widget.name = name;
        widget.gameObject.layer = parent.gameObject.layer;
        widget.transform.SetParent(parent, false);
        widget.transform.localPosition = at;
        return widget;
    }

    internal static UberText Label(string name, Transform parent, Vector3 at, string text, float width, float height, float characterSize)
    {
        var go = Node(name, parent, at).gameObject;
        var label = go.AddComponent<UberText>();
        label.Width = width;
        label.Height = height;
        label.CharacterSize = characterSize;
        label.Text = text;
        return label;
    }

    // A nine-slice plate lying in the X-Z plane (its mesh's +Y is the plane's +Z).
    private static Tile9Mesh Tile(string name, Transform parent, Vector3 at, float width, float height, float border, Material material)
    {
        var go = Node(name, parent, at).gameObject;
        go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        go.AddComponent<MeshFilter>();
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
        var tile = go.AddComponent<Tile9Mesh>();
        tile.width = width;
        tile.height = height;
        tile.uvTop = tile.uvBottom = tile.uvLeft = tile.uvRight = 0.1f;
        tile.uvToWorldScaleX = tile.uvToWorldScaleY = border / 0.1f;
        tile.UpdateMesh();
        return tile;
    }

    private static BoxCollider Collider(GameObject go, float width, float depth)
    {
        var box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(width, 0.1f, depth);
        return box;
    }

    // A button with its mesh and its label.
    internal static UIBButton Button(string name, Transform parent, Vector3 at, float width, float depth, string textName, string text, string art)
    {
        var t = Node(name, parent, at);
        Collider(t.gameObject, width, depth);
        var button = t.gameObject.AddComponent<UIBButton>();
        Quad(name + "_mesh", t, Vector3.zero, width, depth, Blank(art));
        button.m_ButtonText = Label(textName, t, new Vector3(0f, 0.1f, 0f), text, width * 0.9f, depth * 0.8f, depth * 40f);
        return button;
    }

    // The object's big card shows while the mouse is over it.
    private static void ShowsWhileOver(GameObject part, GameObject big, float width, float depth)
    {
        Collider(part, width, depth);
        var element = part.AddComponent<PegUIElement>();
        element.AddEventListener(UIEventType.ROLLOVER, e => big.SetActive(true));
        element.AddEventListener(UIEventType.ROLLOUT, e => big.SetActive(false));
    }

    private static WidgetTemplate Template(GameObject root)
    {
        return root.AddComponent<WidgetTemplate>();
    }

    // ---- Widgets ----

    private static GameObject BuildStatsButton()
    {
        var root = Root("BaconStatsButton", (int)GameLayer.Default);
        Template(root);
        Collider(root, 9f, 3f);
        var button = root.AddComponent<UIBButton>();
        Quad("Button_mesh", root.transform, Vector3.zero, 9f, 3f, Blank("Bacon_Button"));
        button.m_ButtonText = Label("UberText", root.transform, new Vector3(0f, 0.1f, 0f), "Stats", 8f, 2.4f, 120f);
        root.AddComponent<VisualController>().AddAction("ENABLED", "enabled", () => { });
        root.AddComponent<Clickable>().AddAction("released", "show the stats page", () => BaconDisplay.Get()?.ShowStats());
        return root;
    }

    private static GameObject BuildInfoButton()
    {
        var root = Root("InfoButton", (int)GameLayer.Default);
        Template(root);
        Collider(root, 3f, 3f);
        root.AddComponent<UIBButton>();
        Quad("InfoButton_mesh", root.transform, Vector3.zero, 3f, 3f, Blank("InfoButton"));
        root.AddComponent<Clickable>().AddAction("released", "show the lobby's help", () => BaconDisplay.Get()?.ToggleInfo());
        return root;
    }

    private static GameObject BuildStatsFrame()
    {
        var root = Root("BaconStatsFrame_PC", (int)GameLayer.Default);
        var template = Template(root);
        template.m_initialState = "HIDE";
        var states = root.AddComponent<VisualController>();
        states.AddAction("SHOW", "show", () => root.SetActive(true));
        states.AddAction("HIDE", "hide", () => root.SetActive(false));
        var r = root.transform;

        var shadow = Node("PCStatPopupFrame", r, new Vector3(0f, -1f, 0f));
        Quad("Plane", shadow, Vector3.zero, 92f, 98f, Blank("Bacon_StatsFrame_Shadow"));

        var header = Node("Header", r, new Vector3(0f, 0.5f, 44f));
        Quad("Frame", header, Vector3.zero, 64f, 8f, Blank("Bacon_StatsFrame", 1024, 128));
        Label("UberText_HeaderText", header, new Vector3(0f, 0.2f, 0f), "Battlegrounds Stats", 40f, 5f, 300f);

        var back = Button("BackButton", r, new Vector3(36f, 0.5f, -44f), 12f, 4f, "UberText", "Back", "Bacon_BackButton");
        back.gameObject.AddComponent<Clickable>().AddAction("released", "hide the page", () => template.TriggerEvent("HIDE"));

        var area = Node("ScrollArea", r, Vector3.zero);
        var scroll = area.gameObject.AddComponent<UIBScrollable>();
        var bounds = Node("ScrollBounds", area, new Vector3(0f, 0f, -3f));
        scroll.m_ScrollBounds = bounds.gameObject.AddComponent<BoxCollider>();
        scroll.m_ScrollBounds.size = new Vector3(86f, 2f, 78f);

        var contents = Node("BaconStatsContents", area, Vector3.zero);
        scroll.m_ScrollObject = contents.gameObject;
        Tile("PageBg", contents, new Vector3(0f, -0.5f, -3f), 84f, 78f, 2f, Blank("Bacon_Paper"));
        var items = Node("StatItems", contents, new Vector3(-38f, 0f, 30f));
        Quad("StatItem1", items, new Vector3(20f, 0f, -4f), 36f, 8f, Blank("Bacon_StatItem"));
        Quad("StatItem2", items, new Vector3(58f, 0f, -4f), 36f, 8f, Blank("Bacon_StatItem"));
        var heroStats = Node("HeroStats", contents, new Vector3(0f, 0f, 8f));
        Quad("HeroStats_mesh", heroStats, Vector3.zero, 76f, 10f, Blank("Bacon_StatItem"));

        var histories = Node("GameHistories", contents, Vector3.zero);
        Tile("HeaderBg", histories, new Vector3(0f, 0f, 12f), 30f, 4f, 1f, Blank("Bacon_HeaderRibbon"));
        Tile("PaperBg", histories, new Vector3(0f, 0f, 0f), 74f, 16f, 2f, Blank("Bacon_Paper"));
        foreach (var (name, z) in new[] { ("GameHistory1", 10f), ("GameHistory2", -7f) })
        {
            Widget(BaconPastGameStats, name, histories, new Vector3(-38f, 0f, z));
        }
        return root;
    }

    private static GameObject BuildPastGame()
    {
        var root = Root("BaconPastGameStats_PC", (int)GameLayer.Default);
        Template(root);
        var r = root.transform;
        Quad("RosterBg", r, new Vector3(38.8f, -0.5f, -8.5f), 73.9f, 16.25f, Blank("Bacon_PastGame_Roster", 512, 512));
        Label("TitleText", r, new Vector3(30f, 0.1f, -1.5f), "", 20f, 2.5f, 150f);
        foreach (var part in new[] { "Reward", "HeroBuddy", "AnomalySpace" })
        {
            Quad(part, r, new Vector3(64f, 0f, -10f), 6f, 6f, Blank("Bacon_" + part));
        }

        var hero = Node("Hero1", r, new Vector3(9.25f, 0f, -10.1f));
        Card(hero, "Hero", ClientAssets.CardHandHero);
        var wrapper = Node("NameWrapper", hero, new Vector3(0f, 0.1f, -0.6f));
        Label("Name", wrapper, Vector3.zero, "", 1f, 0.2f, 10f);
        Quad("HeroPower_Parent", hero, new Vector3(0.5f, 0.1f, 0.3f), 0.3f, 0.3f, Blank("Bacon_HeroPowerFrame"));
        Quad("Name_Background", hero, new Vector3(0f, 0.05f, -0.6f), 1f, 0.2f, Blank("Bacon_NameBackground"));
        Quad("NonFavorite_Name_Background", hero, new Vector3(0f, 0.05f, -0.6f), 1f, 0.2f, Blank("Bacon_NameBackground"))
            .SetActive(false);
        Label("HeroName", r, new Vector3(8.8f, 0.2f, -14.4f), "", 16f, 3f, 200f);

        var bigs = new Dictionary<string, GameObject>();
        GameObject Big(string name, string property, string actor)
        {
            var big = Node(name, r, new Vector3(38.75f, 10f, -10.75f));
            big.localScale = Vector3.one * 6.74f;
            Card(big, property, actor);
            big.gameObject.AddComponent<TokyoDriftOnActivate>().RecordPosition();
            big.gameObject.SetActive(false);
            bigs[name] = big.gameObject;
            return big.gameObject;
        }

        var minions = Node("MinionParent", r, new Vector3(26.35f, 0f, -3.9f));
        for (int i = 1; i <= 7; i++)
        {
            var minion = Node("Minion" + i, minions, new Vector3((i - 1) * 6f, 0f, 0f));
            minion.localScale = Vector3.one * 4.5f;
            Card(minion, "Minions[" + (i - 1) + "]", CardHandAlly);
            ShowsWhileOver(minion.gameObject, Big("MinionBigCard" + i, "Minions[" + (i - 1) + "]", CardHandAlly), 1f, 1.4f);
        }

        var power = Node("HeroPower", r, new Vector3(17.75f, 0f, -4.85f));
        Card(power, "HeroPower", CardHandHeroPower);
        ShowsWhileOver(power.gameObject, Big("HeroPowerBigCard", "HeroPower", CardHandHeroPower), 1f, 1.4f);
        var dual = Node("Dual HeroPower", power, new Vector3(1.9f, 0f, 0f));
        Card(dual, "DualHeroPower", CardHandHeroPower);
        ShowsWhileOver(dual.gameObject, Big("DualHeroPowerBigCard", "DualHeroPower", CardHandHeroPower), 1f, 1.4f);

        foreach (var (name, x) in new[] { ("Trinket1", 17.75f), ("Trinket2", 23.25f) })
        {
            var trinket = Node(name, r, new Vector3(x, 0f, -10.4f));
            Card(trinket, name, CardHandAbility);
            Node("TrinketWidget", trinket, Vector3.zero).gameObject.AddComponent<BaconTrinketWidget>();
            Quad("Card_InPlay_Trinket_Sheathe", trinket, new Vector3(0f, 0.2f, 0f), 1f, 1f, Blank("Bacon_TrinketSheathe"));
            Quad("LockIcon", trinket, new Vector3(0f, 0.3f, 0f), 0.4f, 0.5f, Blank("LockIcon"));
            ShowsWhileOver(trinket.gameObject, Big(name + "BigCard", name, CardHandAbility), 1f, 1f);
        }
        return root;
    }

    private static Hearthstone.UI.Card Card(Transform slot, string property, string actor)
    {
        var card = slot.gameObject.AddComponent<Hearthstone.UI.Card>();
        card.m_modelProperty = property;
        card.m_defaultActor = actor;
        return card;
    }

    // ---- Prefabs ----

    private static GameObject BuildOptionsMenu()
    {
        var root = Root("OptionsMenu", (int)GameLayer.UI);
        var menu = root.AddComponent<global::OptionsMenu>();
        var quality = Quad("GraphicsQuality", root.transform, new Vector3(0f, 0f, 10f), 10f, 2f, Blank("Dropdown_Box"));
        var q = quality.transform;
        var dropdown = quality.AddComponent<DropdownControl>();
        Label("Label", q, new Vector3(-9f, 0.1f, 0f), "Quality", 6f, 2f, 150f);

        var button = Quad("DropdownButton", q, new Vector3(4f, 0.1f, 0f), 2f, 2f, Blank("Dropdown_Button"));
        Collider(button, 2f, 2f);
        dropdown.m_button = button.AddComponent<PegUIElement>();

        var selected = Node("SelectedItem", q, new Vector3(-1f, 0.1f, 0f));
        dropdown.m_selectedItem = selected.gameObject.AddComponent<DropdownMenuItem>();
        dropdown.m_selectedItem.m_text = Label("Text", selected, Vector3.zero, "", 7f, 1.8f, 120f);

        var list = Node("DropdownMenu", q, new Vector3(0f, 1f, -1.5f));
        dropdown.m_menu = list.gameObject;
        Quad("DropdownTop", list, new Vector3(0f, 0f, -0.25f), 10f, 0.5f, Blank("Dropdown_Menu"));
        Quad("DropdownMiddle", list, new Vector3(0f, 0f, -3f), 10f, 5f, Blank("Dropdown_Menu"));
        Quad("DropdownBottom", list, new Vector3(0f, 0f, -5.75f), 10f, 0.5f, Blank("Dropdown_Menu"));
        dropdown.m_menuItemContainer = Node("MenuItems", list, new Vector3(0f, 0.1f, -1.2f)).gameObject;
        var itemTemplate = Node("DropdownMenuItemTemplate", list, new Vector3(0f, 0.1f, -1.2f));
        Collider(itemTemplate.gameObject, 9f, 1f);
        var item = itemTemplate.gameObject.AddComponent<DropdownMenuItem>();
        item.m_text = Label("Text", itemTemplate, Vector3.zero, "", 8f, 1f, 100f);
        item.m_selected = Quad("DropdownSelection", itemTemplate, new Vector3(0f, -0.05f, 0f), 9.5f, 1f, Blank("Dropdown_Selection"));
        itemTemplate.gameObject.SetActive(false);
        dropdown.m_menuItemTemplate = item;
        list.gameObject.SetActive(false);

        var catcher = Node("CancelCatcher", q, new Vector3(0f, -0.5f, 0f));
        Collider(catcher.gameObject, 200f, 200f);
        dropdown.m_cancelCatcher = catcher.gameObject.AddComponent<PegUIElement>();
        catcher.gameObject.SetActive(false);

        menu.m_graphicsQuality = dropdown;
        return root;
    }

    private static GameObject BuildSoundMenu()
    {
        var root = Root("OptionsMenu_Sound_phone", (int)GameLayer.UI);
        var r = root.transform;
        Collider(Quad("OptionFrame", r, new Vector3(0f, -0.5f, 0f), 40f, 36f, Blank("OptionsFrame")), 40f, 36f);
        var header = Node("Header", r, new Vector3(0f, 0.1f, 15f));
        Label("UberText", header, Vector3.zero, "Sound", 20f, 3f, 250f);
        Button("RestoreDefaultButton", r, new Vector3(0f, 0.1f, -10f), 12f, 2.5f, "UberText", "Restore Defaults", "OptionsButton");

        Label("MasterVolumeLabel", r, new Vector3(-11f, 0.1f, 10f), "Master Volume", 14f, 2f, 150f);
        foreach (var (name, z) in new[] { ("MasterVolume", 10f), ("MusicVolume", 6f), ("DialogVolume", 2f), ("SoundEffectsVolume", -2f), ("AmbientVolume", -6f) })
        {
            var slider = Node(name, r, new Vector3(-9f, 0.1f, z));
            var control = slider.gameObject.AddComponent<ScrollbarControl>();
            Quad("Track", slider, Vector3.zero, 14f, 1f, Blank("Slider_Track"));
            control.m_LeftBone = Node("LeftBone", slider, new Vector3(-7f, 0f, 0f));
            control.m_RightBone = Node("RightBone", slider, new Vector3(7f, 0f, 0f));
            var thumb = Quad("Thumb", slider, new Vector3(0f, 0.1f, 0f), 1.2f, 1.2f, Blank("Slider_Thumb"));
            Collider(thumb, 1.2f, 1.2f);
            control.m_Thumb = thumb.AddComponent<PegUIElement>();
        }

        var box = Node("MonoSoundCheckbox", r, new Vector3(-14f, 0.1f, -13f));
        Collider(box.gameObject, 1.5f, 1.5f);
        var check = box.gameObject.AddComponent<CheckBox>();
        Quad("Box", box, Vector3.zero, 1.5f, 1.5f, Blank("CheckBox"));
        check.m_check = Quad("Check", box, new Vector3(0f, 0.05f, 0f), 1.2f, 1.2f, Blank("CheckMark"));
        check.m_check.SetActive(false);
        check.m_uberText = Label("UberText", box, new Vector3(4.5f, 0.1f, 0f), "Mono Sound", 7f, 1.5f, 120f);

        Button("Button_left", r, new Vector3(-9f, 0.1f, -16f), 14f, 3f, "ButtonText_left", "", "OptionsButton");
        Button("Button_right", r, new Vector3(9f, 0.1f, -16f), 14f, 3f, "ButtonText_right", "", "OptionsButton");
        return root;
    }

    private static GameObject BuildCard(string name, bool minion, bool hidden)
    {
        var root = Root(name, (int)GameLayer.Default);
        var r = root.transform;
        var actor = root.AddComponent<Actor>();
        // A card takes the mouse only once its collider is turned on (Actor.ToggleCollider).
        Collider(root, 1f, 1.4f).enabled = false;
        actor.m_cardMesh = Quad(hidden ? "CardBack" : "CardMesh", r, Vector3.zero, 1f, 1.4f, Blank(hidden ? "CardBack" : name, 128, 128));
        if (hidden) return root;
        Quad("FrameMesh", r, new Vector3(0f, 0.01f, 0f), 1f, 1.4f, Blank(name + "_Frame", 128, 128));
        actor.m_manaObject = Quad("ManaGem", r, new Vector3(-0.4f, 0.02f, 0.6f), 0.3f, 0.3f, Blank("ManaGem"));
        actor.m_costTextMesh = Label("CostText", actor.m_manaObject.transform, new Vector3(0f, 0.01f, 0f), "", 0.3f, 0.3f, 20f);
        actor.m_nameTextMesh = Label("NameText", r, new Vector3(0f, 0.02f, 0f), "", 0.9f, 0.15f, 10f);
        actor.m_powersTextMesh = Label("PowersText", r, new Vector3(0f, 0.02f, -0.35f), "", 0.8f, 0.4f, 8f);
        if (minion)
        {
            actor.m_attackTextMesh = Label("AttackText", r, new Vector3(-0.4f, 0.02f, -0.6f), "", 0.3f, 0.3f, 20f);
            actor.m_healthTextMesh = Label("HealthText", r, new Vector3(0.4f, 0.02f, -0.6f), "", 0.3f, 0.3f, 20f);
            actor.m_tavernTierObject = Quad("TavernTier", r, new Vector3(-0.4f, 0.03f, 0.6f), 0.3f, 0.35f, Blank("TavernTier"));
            actor.m_tavernTierObject.SetActive(false);
        }
        return root;
    }

    private static GameObject BuildTooltip()
    {
        var root = Root("TooltipPanel", (int)GameLayer.Default);
        var panel = root.AddComponent<global::TooltipPanel>();
        Quad("Background", root.transform, Vector3.zero, 10f, 4f, Blank("TooltipBackground"));
        var name = Label("Name", root.transform, new Vector3(0f, 0.1f, 1f), "", 9f, 1.2f, 100f);
        var body = Label("Body", root.transform, new Vector3(0f, 0.1f, -0.8f), "", 9f, 2f, 70f);
        panel.SetParts(name, body);
        return root;
    }
}
