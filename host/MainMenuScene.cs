using System;
using System.Collections.Generic;
using Firewall.Core;
using Firewall.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Firewall.Host.SceneKit;

namespace Firewall.Host
{
    /// <summary>The "MainMenu" scene: menu buttons, settings and the shop with the difficulty choice.</summary>
    public static class MainMenuScene
    {
        public static void Build()
        {
            Add<EventSystem>(Obj("EventSystem"));
            Assets.AddAudio();

            GameObject canvas = Ui("Canvas");
            Transform main = Ui("mainButtons", canvas.transform).transform;
            var menu = Add<MainMenuUI>(canvas);
            Set(menu, "startButton", Button("startButton", main, "menu.play"));
            Set(menu, "settingsButton", Button("settingsButton", main, "menu.settings"));
            Set(menu, "quitButton", Button("quitButton", main, "menu.quit"));
            Set(menu, "mainButtons", main.gameObject);
            Set(menu, "currencyText", Text("currencyText", main));
            Set(menu, "settings", Settings(canvas.transform));
            Set(menu, "lobby", Shop(canvas.transform));
        }

        /// <summary>The settings panel, shared by the menu and the pause menu.</summary>
        internal static SettingsPanel Settings(Transform canvas)
        {
            var panel = Add<SettingsPanel>(Ui("SettingsPanel", canvas));
            Transform root = Ui("settingsRoot", panel.transform, false).transform;
            Set(panel, "root", root.gameObject);
            Text("settingsTitle", root, "", "settings.title");

            string[] tabs = { "Sound", "Language", "Controls" };
            var pages = new Transform[3];
            var buttons = new Button[3];
            for (int i = 0; i < 3; i++)
            {
                buttons[i] = Button("tabButtons." + tabs[i], root, "settings.tab." + tabs[i].ToLowerInvariant());
                pages[i] = Ui("tabPages." + tabs[i], root).transform;
            }
            Set(panel, "tabButtons", buttons);
            Set(panel, "tabPages", Array.ConvertAll(pages, p => p.gameObject));

            foreach (string v in new[] { "master", "music", "sfx" })
            {
                Text(v + "Caption", pages[0], "", "settings." + v);
                Set(panel, v + "Slider", Slider(v + "Slider", pages[0]));
                Set(panel, v + "Value", Text(v + "Value", pages[0]));
            }

            Text("languageCaption", pages[1], "", "settings.language");
            Button language = Button("languageButton", pages[1]);
            Set(panel, "languageButton", language);
            Set(panel, "languageValue", Text("languageValue", language.transform));
            Text("controlsText", pages[2], "", "settings.controlsText");

            Set(panel, "backButton", Button("backButton", root, "settings.back"));
            return panel;
        }

        private static ShopPanel Shop(Transform canvas)
        {
            var shop = Add<ShopPanel>(Ui("ShopPanel", canvas));
            Transform root = Ui("shopRoot", shop.transform, false).transform;
            Set(shop, "root", root.gameObject);
            Set(shop, "catalog", Assets.Catalog());
            Text("shopTitle", root, "", "shop.title");
            Set(shop, "currencyText", Text("currencyText", root));

            Text("loadoutCaption", root, "", "shop.loadout");
            var icons = new Image[4];
            var names = new TMP_Text[4];
            for (int i = 0; i < 4; i++)
            {
                icons[i] = Image("loadoutIcons." + (i + 1), root);
                names[i] = Text("loadoutNames." + (i + 1), root);
            }
            Set(shop, "loadoutIcons", icons);
            Set(shop, "loadoutNames", names);

            var cards = new List<ShopCardUI>();
            Text("activesCaption", root, "", "shop.actives");
            bool passives = false;
            foreach (AbilityId id in Enum.GetValues(typeof(AbilityId)))
            {
                if (Abilities.IsStarter(id)) continue;
                if (!Abilities.IsActive(id) && !passives)
                {
                    Text("passivesCaption", root, "", "shop.passives");
                    passives = true;
                }
                cards.Add(Card(id, root));
            }
            Set(shop, "cards", cards);

            Set(shop, "difficulties", Assets.Difficulties());
            Button difficulty = Button("difficultyButton", root);
            Set(shop, "difficultyButton", difficulty);
            Set(shop, "difficultyLabel", Text("difficultyLabel", difficulty.transform));
            Set(shop, "difficultyHint", Text("difficultyHint", root));
            Set(shop, "startButton", Button("startButton", root, "lobby.begin"));
            Set(shop, "backButton", Button("backButton", root, "settings.back"));
            return shop;
        }

        /// <summary>A card whose objects are named FIELD.ABILITY, e.g. buyButton.Meteor.</summary>
        private static ShopCardUI Card(AbilityId id, Transform parent)
        {
            string n = "." + id;
            var card = Add<ShopCardUI>(Ui("card" + n, parent));
            Transform t = card.transform;
            Set(card, "ability", id);
            Set(card, "frame", Image("frame" + n, t));
            Set(card, "icon", Image("icon" + n, t));
            Set(card, "nameText", Text("nameText" + n, t));
            Set(card, "descText", Text("descText" + n, t));
            foreach (string b in new[] { "buyButton", "slotA", "slotB" })
            {
                Button button = Button(b + n, t);
                Set(card, b, button);
                string label = b == "buyButton" ? "buyLabel" : b + "Label";
                Set(card, label, Text(label + n, button.transform));
            }
            return card;
        }
    }
}
