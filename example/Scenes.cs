/*
 * Builds the objects of three scenes in code and registers each builder with EngineHost under the
 * names that Main checks. The game builder makes the camera and managers, inactive item prefabs
 * and one production line. It then builds a large inactive canvas whose widgets are stored in
 * GameScript fields and wired to its methods by name through OnTap, and Fill finally gives every
 * GameScript reference still unset a blank object. The two example builders do the same on a small
 * scale for the cross-promo and haptic sample components. The builders only create and connect
 * objects; all behaviour lies in the components they add.
 */
using System.Collections.Generic;
using Assets;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.UI;
using UnityEngine.Video;
using static Example.Kit;

namespace Example
{
    /// <summary>
    /// The scenes that Unity would load: the game, the cross-promo SDK's example screen and the
    /// haptic plug-in's example screen. Each builder makes the objects its scene holds.
    /// </summary>
    public static class Scenes
    {
        /// <summary>
        /// Must list the same names that Register passes to RegisterScene, because Main checks the
        /// scene argument against this list.
        /// </summary>
        public static readonly List<string> Names = new List<string> { "game", "crosspromo", "haptic" };

        /// <summary>
        /// The number of item prefabs BuildGame makes: Item0 to Item5, stored as
        /// GameScript.LevelObjects.
        /// </summary>
        public const int LineCount = 6;

        public static void Register()
        {
            EngineHost.RegisterScene("game", BuildGame);
            EngineHost.RegisterScene("crosspromo", BuildCrossPromo);
            EngineHost.RegisterScene("haptic", BuildHaptic);
        }

        // ---------------------------------------------------------------- game

        static void BuildGame()
        {
            // The camera sits 10 units back on z, facing the z = 0 plane. An orthographic size of
            // 7 gives a view 14 world units tall.
            GameObject cameraObject = Make("Main Camera");
            cameraObject.transform.position = new Vector3(0, 0, -10);
            Camera camera = cameraObject.AddComponent<Camera>();
            camera.orthographic = true;
            camera.orthographicSize = 7;
            // The same profile object goes to the camera's PostProcessingBehaviour and later to
            // GameScript, so both refer to one profile.
            var profile = new PostProcessingProfile();
            cameraObject.AddComponent<PostProcessingBehaviour>().profile = profile;

            // The Config and Store managers are only created; nothing else in this builder refers
            // to them.
            Make("Config").AddComponent<ConfigManager>();
            Make("Store").AddComponent<StoreManager>();
            // Kept in a variable so the ad error popup built later can be assigned to it.
            AdsManagerScript ads = Make("Ads").AddComponent<AdsManagerScript>();
            GameObject crossPromoObject = Make("CrossPromo");
            // The manager and the cross-promo component share one object, and both are passed to
            // the video widget at the end of this method.
            GPCManager crossPromoManager = crossPromoObject.AddComponent<GPCManager>();
            GPCrossPromo crossPromo = crossPromoObject.AddComponent<GPCrossPromo>();

            // Prefabs: inactive templates that the game clones.
            var items = new GameObject[LineCount];
            for (int i = 0; i < LineCount; i++)
            {
                // Plain items carry no Special. The bonus prefabs below differ from them only in
                // their name and Special string.
                items[i] = Item("Item" + i, null);
            }
            GameObject cashBonus = Item("CashBonus", "cashBonus");
            GameObject speedBonus = Item("SpeedBonus", "speedBonus");
            GameObject powerBonus = Item("PowerBonus", "powerBonus");
            GameObject frenzyBonus = Item("FrenzyBonus", "frenzyBonus");

            // The whole UI, including GameScript, lives on a canvas that is built inactive;
            // UIStarter keeps the reference to it.
            GameObject canvas = Make("Canvas", null, false);
            canvas.AddComponent<CanvasScaler>();
            GameScript game = canvas.AddComponent<GameScript>();
            Make("UIStarter").AddComponent<UIStarter>().CanvasObject = canvas;
            // Fog is a world-space object, not a UI element. It sits at y 5.5 and at z 2, beyond
            // the z = 0 plane as seen from the camera.
            game.FogSprite = Make("Fog").transform;
            game.FogSprite.position = new Vector3(0, 5.5f, 2);

            LevelScript line = Line(game, cashBonus, speedBonus, powerBonus, frenzyBonus);
            game.Levels.Add(line);
            game.LevelObjects = items;
            game.Camera = camera;
            game.CameraTransform = camera.transform;
            game.postProcessingProfile = profile;

            // The top banner holds the balance, level and XP readouts plus the bonus buttons and
            // timers. Objects built with a final argument of false start hidden.
            Transform top = Ui("TopBanner", canvas.transform).transform;
            game.TopBanner = (RectTransform)top;
            game.BalanceText = Label("BalanceText", top);
            game.LevelText = Label("LevelText", top);
            game.XPText = Label("XPText", top);
            game.LevelBar = Ui<Image>("LevelBar", top);
            // LevelUpButton starts inactive while LevelUpButtonOff starts active; the button
            // carries a Flash image child.
            game.LevelUpButton = Ui<Image>("LevelUpButton", top, false);
            Ui<Image>("Flash", game.LevelUpButton.transform);
            // Taps go on the Image's GameObject because OnTap takes a GameObject.
            OnTap(game.LevelUpButton.gameObject, game, "LevelUpClicked");
            game.LevelUpButtonOff = Ui<Image>("LevelUpButtonOff", top);
            game.FreeFillButton = Ui<Image>("FreeFillButton", top, false);
            OnTap(game.FreeFillButton.gameObject, game, "FreeFillClicked");
            OnTap(Ui("SettingsButton", top), game, "OpenSetting");
            game.DevBuildIndicator = Label("DevBuildIndicator", top);

            // Two multiplier buttons with identical children, both calling StartMultiplyer.
            // DoubleGainsText is later placed under the first of them.
            game.MultiplyerBonusButtons = new Image[2];
            for (int i = 0; i < 2; i++)
            {
                Image button = Ui<Image>("MultiplyerButton" + i, top);
                Label("Text", button.transform);
                Ui<Image>("Icon", button.transform);
                // InternetNeeded starts hidden on each of the two buttons.
                Ui("InternetNeeded", button.transform, false);
                Ui<Image>("Video", button.transform);
                OnTap(button.gameObject, game, "StartMultiplyer");
                game.MultiplyerBonusButtons[i] = button;
            }
            // The sprites are named MultiplyerEmoji0 and MultiplyerEmoji1.
            game.MultiplyerBonusEmoji = Blanks("MultiplyerEmoji", 2);
            game.DoubleGainsText = Label("DoubleGainsText", game.MultiplyerBonusButtons[0].transform);
            game.MultiplyerBonusStatus = Ui<Image>("MultiplyerBonusStatus", top, false);
            // Each status panel (multiplier, speed and power) has a Fill image and a Timer label
            // under it, and all of them are stored on GameScript.
            game.MultiplyerBonusFill = Ui<Image>("Fill", game.MultiplyerBonusStatus.transform);
            game.MultiplyerBonusText = Label("Timer", game.MultiplyerBonusStatus.transform);
            game.MultiplyerAddTime = Ui("MultiplyerAddTime", top, false);
            game.MultiplyerAddText = Label("Text", game.MultiplyerAddTime.transform);
            // The add-time button calls the same StartMultiplyer method as the two multiplier
            // buttons.
            OnTap(game.MultiplyerAddTime, game, "StartMultiplyer");
            game.SpeedBonusStatus = Ui<Image>("SpeedBonusStatus", top, false);
            game.SpeedBonusFill = Ui<Image>("Fill", game.SpeedBonusStatus.transform);
            game.SpeedBonusText = Label("Timer", game.SpeedBonusStatus.transform);
            game.PowerBonusStatus = Ui<Image>("PowerBonusStatus", top, false);
            game.PowerBonusFill = Ui<Image>("Fill", game.PowerBonusStatus.transform);
            game.PowerBonusText = Label("Timer", game.PowerBonusStatus.transform);
            game.BonusButton = Ui<Image>("BonusButton", top, false);
            game.BonusButtonPicto = Ui<Image>("Picto", game.BonusButton.transform);
            game.BonusButtonFill = Ui<Image>("Fill", game.BonusButton.transform);
            game.BonusAdIcon = Ui("AdIcon", game.BonusButton.transform, false);
            OnTap(game.BonusButton.gameObject, game, "CollectBonusButton");
            game.DailyFrenzyButton = Ui("DailyFrenzyButton", top, false);
            OnTap(game.DailyFrenzyButton, game, "StartSuperFrenzy");

            // The bottom banner holds the scroller and, once Fill has run below, the tutorial
            // objects.
            Transform bottom = Ui("BottomBanner", canvas.transform).transform;
            game.BottomBanner = (RectTransform)bottom;
            game.ScrollerBG = Ui<Image>("ScrollerBG", bottom);
            game.ScrollerCursor = Ui<Image>("ScrollerCursor", game.ScrollerBG.transform);

            // Bonus popup. Its Close button is wired to SimpleBonusClick, the same method as the
            // simple option button, so closing calls what the simple button calls.
            GameObject popup = Ui("PopupLayer", canvas.transform, false);
            game.PopupLayer = popup;
            game.PopupText = Label("Text", popup.transform);
            game.PopupPicto = Ui<Image>("Picto", popup.transform);
            game.PopupBonusAdPicto = Ui("AdPicto", popup.transform);
            game.SimpleBubble = Ui("SimpleBubble", popup.transform);
            game.PopupBasicOptionText = Label("Text", game.SimpleBubble.transform);
            game.DoubleBubble = Ui("DoubleBubble", popup.transform);
            game.PopupDoubleOptionText = Label("Text", game.DoubleBubble.transform);
            game.SimpleBonusButton = Ui<Image>("SimpleButton", popup.transform);
            game.PopupBasicButtonText = Label("Text", game.SimpleBonusButton.transform);
            OnTap(game.SimpleBonusButton.gameObject, game, "SimpleBonusClick");
            game.DoubleBonusButton = Ui<Image>("DoubleButton", popup.transform);
            game.PopupDoubleButtonText = Label("Text", game.DoubleBonusButton.transform);
            OnTap(game.DoubleBonusButton.gameObject, game, "DoubleBonusClick");
            game.BonusInternetNeeded = Ui("InternetNeeded", popup.transform, false);
            game.CloseBonusPopupButton = Ui("Close", popup.transform, false);
            OnTap(game.CloseBonusPopupButton, game, "SimpleBonusClick");

            // Settings popup. Each row is a UI object whose tap calls a GameScript method, and its
            // Text and Toggle children are stored on GameScript.
            GameObject settings = Ui("SettingsPopup", canvas.transform, false);
            game.SettingsPopup = settings;
            // The title gets fixed text plus a TextLocalizer with the key "settings".
            Label("Title", settings.transform, "Settings").gameObject.AddComponent<TextLocalizer>().LocKey = "settings";
            game.SettingsVibration = Ui("Vibrations", settings.transform);
            OnTap(game.SettingsVibration, game, "ToggleVibrations");
            game.SettingsVibrationText = Label("Text", game.SettingsVibration.transform);
            game.SettingsVibrationToggle = Ui<Image>("Toggle", game.SettingsVibration.transform);
            GameObject battery = Ui("BatterySaving", settings.transform);
            OnTap(battery, game, "ToggleBatterySaving");
            game.SettingsBatteryText = Label("Text", battery.transform);
            game.SettingsBatteryToggle = Ui<Image>("Toggle", battery.transform);
            OnTap(Ui("Rate", settings.transform), game, "VisitRating");
            OnTap(Ui("EmojiOne", settings.transform), game, "VisitEmojiOne");
            OnTap(Ui("Privacy", settings.transform), game, "VisitPrivacy");
            OnTap(Ui("Close", settings.transform), game, "CloseSettings");
            game.SettingsRemoveAds = Ui("RemoveAds", settings.transform);
            // OnTap returns its EventTrigger, which GameScript keeps for both the remove-ads row
            // and the VIP row.
            game.SettingsRemoveAdsEvtTrigger = OnTap(game.SettingsRemoveAds, game, "BuyNoAds");
            game.SettingsRemoveAdsBtn = Ui("Button", game.SettingsRemoveAds.transform);
            game.SettingsRemoveAdsCost = Label("Cost", game.SettingsRemoveAdsBtn.transform);
            // The Checked marks start hidden on both the remove-ads and VIP rows.
            game.SettingsRemoveAdsChecked = Ui("Checked", game.SettingsRemoveAds.transform, false);
            game.SettingsVIPMembership = Ui("VIPMembership", settings.transform);
            game.SettingsVIPMembershipEvtTrigger = OnTap(game.SettingsVIPMembership, game, "OpenVIPPopup");
            game.SettingsVIPBtn = Ui("Button", game.SettingsVIPMembership.transform);
            game.SettingsVIPChecked = Ui("Checked", game.SettingsVIPMembership.transform, false);
            game.SettingsVIPPolicy = Ui("VIPPolicy", settings.transform);
            OnTap(game.SettingsVIPPolicy, game, "OpenVIPTerms");
            game.SettingsRetrievePurchases = Ui("RestorePurchases", settings.transform);
            OnTap(game.SettingsRetrievePurchases, game, "RestorePurchases");

            // The VIP popup has a description, a Buy button with its text, a terms link and a
            // close button.
            GameObject vip = Ui("VIPPopupLayer", canvas.transform, false);
            game.VIPPopupLayer = vip;
            game.VIPDescriptionText = Label("Description", vip.transform);
            GameObject buy = Ui("Buy", vip.transform);
            OnTap(buy, game, "BuyVIPMembership");
            game.VIPButtonText = Label("Text", buy.transform);
            OnTap(Ui("Terms", vip.transform), game, "OpenVIPTerms");
            OnTap(Ui("Close", vip.transform), game, "CloseVIPPopup");

            // The consent popup has a localized text and an OK button that calls GiveConsent.
            GameObject gdpr = Ui("PopupLayerGDPR", canvas.transform, false);
            game.PopupLayerGDPR = gdpr;
            Label("Text", gdpr.transform).gameObject.AddComponent<TextLocalizer>().LocKey = "consent";
            OnTap(Ui("OK", gdpr.transform), game, "GiveConsent");

            GameObject adError = Ui("AdErrorPopup", canvas.transform, false);
            // The ad error popup belongs to the ads manager, not to GameScript, so its OK button
            // targets AdsManagerScript.
            ads.AdErrorPopup = adError;
            ads.AdErrorMessage = Label("Message", adError.transform);
            OnTap(Ui("OK", adError.transform), ads, "ErrorPopupOkButton");

            // The purchase and loading masks start hidden and are created after the popups on the
            // canvas.
            game.PurchaseMask = Ui("PurchaseMask", canvas.transform, false);
            game.LoadingMask = Ui("LoadingMask", canvas.transform, false);
            // Set by hand because Fill leaves array fields alone; the sprites are named
            // AwayBonusPicto0 to AwayBonusPicto2.
            game.AwayBonusPicto = Blanks("AwayBonusPicto", 3);
            // Must come after every assignment made by hand, because Fill only touches fields that
            // are still empty. Its blank objects go under an inactive Art holder on the canvas.
            Fill(game, Ui("Art", canvas.transform, false).transform);
            // These tutorial objects come from Fill, made under Art, so this loop depends on Fill
            // having run. It moves them under the bottom banner and keeps their local values.
            foreach (GameObject tutorial in new[] { game.TutorialSwipe, game.TutorialUpgrade, game.TutorialUnlock, game.TutorialLevelUp, game.TutorialGrabBonus, game.TutorialScroll })
            {
                tutorial.transform.SetParent(bottom, false);
            }

            // The square video widget reuses the cross-promo objects made at the top of this
            // method. Its Placement, homescreen_square, is the same string the cross-promo example
            // passes for its square button.
            GameObject widgetObject = Ui("SquareVideo", canvas.transform);
            GPCVideoWidget widget = widgetObject.AddComponent<GPCVideoWidget>();
            widget.Placement = "homescreen_square";
            widget.crosspromo = crossPromo;
            widget.crosspromoManager = crossPromoManager;
            // The Container and the video object start inactive. A tap on the Container calls the
            // widget's own OnClick.
            widget.Container = Ui("Container", widgetObject.transform, false);
            widget.squareTitle = Label("Title", widget.Container.transform);
            widget.squareAppName = Label("AppName", widget.Container.transform);
            widget.squareButton = Label("Button", widget.Container.transform);
            widget.squareExclamation = Ui("Exclamation", widget.Container.transform);
            widget.squareVideoObject = Ui("Video", widgetObject.transform, false);
            // VideoPlayer, RawImage and AudioSource share one object, as on the example scene's
            // square video.
            widget.squareVideo = widget.squareVideoObject.AddComponent<VideoPlayer>();
            widget.squareVideoObject.AddComponent<RawImage>();
            widget.squareVideoObject.AddComponent<AudioSource>();
            OnTap(widget.Container, widget, "OnClick");
        }

        /// <summary>
        /// An item prefab: a body, a collider on a child, and Before/After looks; bonus pickups
        /// carry their Special.
        /// </summary>
        static GameObject Item(string name, string special)
        {
            // Created at the scene root and inactive, so the template itself never runs.
            GameObject item = Make(name, null, false);
            item.AddComponent<Rigidbody2D>();
            TransformableObject transformable = item.AddComponent<TransformableObject>();
            transformable.Before = Make("Before", item.transform);
            // After starts inactive and Before starts active, so an item first shows its Before
            // look.
            transformable.After = Make("After", item.transform, false);
            if (special != null)
            {
                transformable.Special = special;
            }
            // The collider is a 0.6 × 0.6 box on a child object, separate from the Rigidbody2D on
            // the root.
            Make("Collider", item.transform).AddComponent<BoxCollider2D>().size = new Vector2(0.6f, 0.6f);
            return item;
        }

        /// <summary>
        /// Line 0, the template that GameScript clones into every other line.
        /// </summary>
        static LevelScript Line(GameScript game, GameObject cash, GameObject speed, GameObject power, GameObject frenzy)
        {
            // Unlike the item prefabs, the line is built active.
            GameObject root = Make("Line0");
            LevelScript line = root.AddComponent<LevelScript>();
            line.BG = Make("BG", root.transform);
            // Belt colliders in local units: the conveyer's offset 1.6 and width 8.6 span x from
            // −2.7 to 5.9, and the chute's −3.3 and 1.4 span −4.0 to −2.6; both run from y 0.8 to
            // 1.8.
            line.Conveyer = Belt("Conveyer", root.transform, new Vector2(1.6f, 1.3f), new Vector2(8.6f, 1f));
            line.ConveyerChute = Belt("ConveyerChute", root.transform, new Vector2(-3.3f, 1.3f), new Vector2(1.4f, 1f));
            // The spawner gets only an Animator.
            line.SpawerAnimator = Make("Spawner", root.transform).AddComponent<Animator>();
            Transform machines = Make("Machines", root.transform).transform;
            // Three machines, each with an Animator, are added to Processors in order, Machine0 to
            // Machine2.
            for (int i = 0; i < 3; i++)
            {
                GameObject machine = Make("Machine" + i, machines);
                machine.AddComponent<Animator>();
                line.Processors.Add(machine);
            }
            GameObject transformer = Make("Transformer", root.transform);
            // A trigger box from x 0.15 to 0.45 and y 0.3 to 2.3, a thin upright gate covering the
            // belt's 0.8 to 1.8 band. Its TriggerDetector receives the four bonus prefabs.
            BoxCollider2D trigger = transformer.AddComponent<BoxCollider2D>();
            trigger.isTrigger = true;
            trigger.offset = new Vector2(0.3f, 1.3f);
            trigger.size = new Vector2(0.3f, 2f);
            line.triggerDetector = transformer.AddComponent<TriggerDetector>();
            line.triggerDetector.CashBonus = cash;
            line.triggerDetector.SpeedBonus = speed;
            line.triggerDetector.PowerBonus = power;
            line.triggerDetector.FrenzyBonus = frenzy;
            // Items is an empty holder object stored as RootGameObject.
            line.RootGameObject = Make("Items", root.transform);
            line.RightRing = Make("RightRing", root.transform);
            line.PowerSwipe = Make("PowerSwipe", root.transform, false).transform;
            line.PowerFinger = Make("PowerFinger", root.transform, false).transform;
            line.SpeedWarning = Make("SpeedWarning", root.transform, false);

            // The line's own UI is a UI object under the line's root, separate from the canvas.
            Transform ui = Ui("UI", root.transform).transform;
            GameObject popupText = Ui("PopupText", ui, false);
            popupText.AddComponent<Text>();
            // PopupTextScript sits on the same object as its Text.
            popupText.AddComponent<PopupTextScript>();
            line.PopupText = popupText;
            // Starts inactive; the three upgrade buttons are built under it, so it must be set
            // before Upgrade is called.
            line.ButtonUpgrades = Ui("ButtonUpgrades", ui, false);
            line.ButtonSpeed = Upgrade("ButtonSpeed", line, "NexSpeedLevel");
            line.ButtonFrequency = Upgrade("ButtonFrequency", line, "NexFrequencyLevel");
            line.ButtonGain = Upgrade("ButtonGain", line, "NexGainLevel");
            line.ButtonLocked = Ui<Image>("ButtonLocked", ui);
            line.UnlockLevelText = Label("Text", line.ButtonLocked.transform);
            line.ButtonUnlock = Ui<Image>("ButtonUnlock", ui, false);
            line.UnlockCostText = Label("Cost", line.ButtonUnlock.transform);
            // The unlock buttons call GameScript, while the ad upgrade button below targets the
            // line itself.
            OnTap(line.ButtonUnlock.gameObject, game, "UnlockNextLevel");
            line.ButtonUnlockWithAds = Ui<Image>("ButtonUnlockWithAds", ui, false);
            line.UnlockWithAdsCostText = Label("Count", line.ButtonUnlockWithAds.transform);
            // A one-element array holding a single Picto image.
            line.UnlockWithAdsPictos = new[] { Ui<Image>("Picto", line.ButtonUnlockWithAds.transform) };
            OnTap(line.ButtonUnlockWithAds.gameObject, game, "UnlockWithAds");
            line.AdUpgradeButton = Ui<Image>("AdUpgradeButton", ui, false);
            line.AdUpgradeText = Label("Text", line.AdUpgradeButton.transform);
            OnTap(line.AdUpgradeButton.gameObject, line, "UpgradeWithAd");
            return line;
        }

        static ConveyerScript Belt(string name, Transform parent, Vector2 offset, Vector2 size)
        {
            GameObject belt = Make(name, parent);
            BoxCollider2D box = belt.AddComponent<BoxCollider2D>();
            box.offset = offset;
            box.size = size;
            return belt.AddComponent<ConveyerScript>();
        }

        /// <summary>
        /// An upgrade button with the children that UpgradeButton finds, and its multi-buy panel.
        /// </summary>
        static UpgradeButton Upgrade(string name, LevelScript line, string method)
        {
            // Built under line.ButtonUpgrades, so Upgrade only works after Line has set that
            // field.
            GameObject go = Ui(name, line.ButtonUpgrades.transform);
            UpgradeButton upgrade = go.AddComponent<UpgradeButton>();
            // A tap on the whole button calls the line's method, for example NexSpeedLevel.
            OnTap(go, line, method);
            upgrade.ButtonBG = Ui<Image>("Button", go.transform);
            Transform button = upgrade.ButtonBG.transform;
            upgrade.Picto = Ui<Image>("Picto", button);
            upgrade.Flash = Ui<Image>("Flash", button);
            Transform layout = Ui("Layout", button).transform;
            upgrade.LevelText = Label("Level", layout);
            upgrade.CostText = Label("Cost", layout);
            GameObject big = Ui("LargeIncrementButton", go.transform, false);
            // The large-increment panel calls the same method name with Big appended, so
            // NexSpeedLevel becomes NexSpeedLevelBig.
            OnTap(big, line, method + "Big");
            Transform bigButton = Ui("Button", big.transform).transform;
            Label("TextLevel", bigButton);
            Label("TextCost", bigButton);
            Ui<Image>("Flash", bigButton);
            return upgrade;
        }

        // ---------------------------------------------------------------- cross-promo example

        static void BuildCrossPromo()
        {
            // Cross-promo example scene: one GPCManager is passed to ExampleAppScript through its
            // crosspromo field.
            Make("Main Camera").AddComponent<Camera>();
            GPCManager manager = Make("CrossPromo").AddComponent<GPCManager>();
            ExampleAppScript app = Make("App").AddComponent<ExampleAppScript>();
            app.crosspromo = manager;
            // The canvas is a root UI object that has only a RectTransform.
            Transform canvas = Ui("Canvas", null).transform;
            app.readyIndicator = Ui<Image>("ReadyIndicator", canvas);
            // The ready indicator starts red.
            app.readyIndicator.color = new Color(1, 0, 0);

            Transform native = Ui("Native", canvas).transform;
            // A single native slot and a row of three multi-native slots; each icon is an Image
            // that also carries a Button.
            app.nativeIcon = NativeIcon("Icon", native);
            app.nativeTitle = Label("Title", native);
            app.nativeDescription = Label("Description", native);
            Transform multi = Ui("MultiNative", canvas).transform;
            app.leftNativeIcon = NativeIcon("LeftIcon", multi);
            app.leftNativeTitle = Label("LeftTitle", multi);
            app.centerNativeIcon = NativeIcon("CenterIcon", multi);
            app.centerNativeTitle = Label("CenterTitle", multi);
            app.rightNativeIcon = NativeIcon("RightIcon", multi);
            app.rightNativeTitle = Label("RightTitle", multi);

            Transform square = Ui("Square", canvas).transform;
            // The square group is a Button on its own UI object; the square's labels sit beside
            // it, not under it.
            app.squareGroup = Ui<Button>("Group", square);
            app.squareTitle = Label("Title", square);
            app.squareAppName = Label("AppName", square);
            app.squareButton = Label("Button", square);
            app.squareExclamation = Ui("Exclamation", square, false);
            GameObject video = Ui("Video", square);
            app.squareVideo = video.AddComponent<VideoPlayer>();
            video.AddComponent<RawImage>();
            video.AddComponent<AudioSource>();

            Transform buttons = Ui("Buttons", canvas).transform;
            // Each placement gets a native button and a multi-native button, named after the
            // placement, which OnClick passes as the argument: Native_homescreen calls
            // onNativeClick with "homescreen".
            foreach (string placement in new[] { "homescreen", "endgame" })
            {
                OnClick(Ui("Native_" + placement, buttons), app, "onNativeClick", placement);
                OnClick(Ui("MultiNative_" + placement, buttons), app, "onMultipleNativeClick", placement);
            }
            // Four full-screen buttons, one per placement, all calling onFullscreenClick.
            foreach (string placement in new[] { "appstart", "gamestart", "newgame", "gameend" })
            {
                OnClick(Ui("Fullscreen_" + placement, buttons), app, "onFullscreenClick", placement);
            }
            // The single square-video button passes homescreen_square, the same placement string
            // the game scene's widget uses.
            OnClick(Ui("SquareVideo_homescreen_square", buttons), app, "OnSquareVideoClick", "homescreen_square");
        }

        static Image NativeIcon(string name, Transform parent)
        {
            Image icon = Ui<Image>(name, parent);
            // The Button shares the icon's object, so that object can take button clicks.
            icon.gameObject.AddComponent<Button>();
            return icon;
        }

        // ---------------------------------------------------------------- haptic example

        static void BuildHaptic()
        {
            // The haptic scene holds only a camera and the example component.
            Make("Main Camera").AddComponent<Camera>();
            Make("HapticExample").AddComponent<iOSHapticFeedbackExample>();
        }
    }
}
