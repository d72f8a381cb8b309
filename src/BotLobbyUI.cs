using System;
using System.Collections.Generic;
using System.Text;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RepoBots
{
    // Puts ADD BOT and REMOVE BOT onto the lobby page, with a label naming the bots.
    //
    // The buttons are created at runtime by instantiating one of the page's real MenuButtons, so
    // the prefab brings its own pointer handling, hover audio and styling with it.
    [HarmonyLib.HarmonyPatch(typeof(MenuPageLobby), "Start")]
    internal static class LobbyStartPatch
    {
        private static void Postfix(MenuPageLobby __instance)
        {
            // An error here is logged and the lobby page still finishes starting, just without the
            // bot controls.
            try { BotLobbyUI.Setup(__instance); }
            catch (Exception e) { Plugin.Log.LogError("Lobby bot buttons failed: " + e); }
        }
    }

    internal class BotLobbyUI : MonoBehaviour
    {
        private TextMeshProUGUI _label;
        private int _shown = -1;

        // Instantiated buttons are parented to the page and laid out, so where they sit can be
        // overwritten later. Each is placed at a fixed world offset from the CUSTOMIZE button,
        // reapplied in LateUpdate.
        private readonly List<RectTransform> _placed = new List<RectTransform>();
        private readonly List<Vector3> _offsets = new List<Vector3>();
        private RectTransform _anchor;

        public static void Setup(MenuPageLobby page)
        {
            // Lobby-owner only, and only in multiplayer - in single player there is no lobby.
            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.IsMasterClient) return;
            if (page.inviteButton == null || page.customizeButton == null) return;
            // The component on the page marks the setup as done, so a repeated Start doesn't add a
            // second set of buttons.
            if (page.GetComponent<BotLobbyUI>() != null) return;          // already set up
            page.gameObject.AddComponent<BotLobbyUI>().Build(page);
        }

        private void Build(MenuPageLobby page)
        {
            RectTransform anchor = page.customizeButton.GetComponent<RectTransform>();
            _anchor = anchor;
            Transform parent = transform;

            // Stacking step: the real button height *scaled by the canvas*, so the spacing tracks the
            // buttons wherever the game puts them rather than a fixed guess.
            float h = anchor.rect.height * anchor.lossyScale.y;
            // A zero-height rect, as before layout has run, falls back to 40 units at the anchor's
            // scale.
            if (h <= 0f) h = 40f * anchor.lossyScale.y;

            // The steps are 1.15 and 2.3 times the button height, so REMOVE sits above CUSTOMIZE
            // and ADD sits above REMOVE with a small gap between each.
            Add(MakeButton(page.inviteButton, parent, "REMOVE BOT", RemoveBot), new Vector3(0f, h * 1.15f, 0f));
            Add(MakeButton(page.inviteButton, parent, "ADD BOT",    AddBot),    new Vector3(0f, h * 2.3f, 0f));

            // The names themselves, because a bare count tells you nothing about who you've added.
            //
            // Using CUSTOMIZE's own text asset rather than a default one, so the font, material and
            // size all match what it sits next to.
            TextMeshProUGUI template = page.customizeButton.GetComponentInChildren<TextMeshProUGUI>();
            GameObject go = new GameObject("RepoBots Label", typeof(RectTransform));
            go.transform.SetParent(parent, false);

            // Kept out of the layout and positioned in LateUpdate like the buttons.
            var le = go.AddComponent<LayoutElement>();
            le.ignoreLayout = true;

            _label = go.AddComponent<TextMeshProUGUI>();
            _label.font = template.font;
            _label.fontSharedMaterial = template.fontSharedMaterial;
            _label.fontSize = template.fontSize * 0.55f;
            _label.enableWordWrapping = false;
            _label.alignment = TextAlignmentOptions.MidlineLeft;
            _label.color = AssetManager.instance != null ? AssetManager.instance.colorYellow : new Color(1f, 0.6f, 0f);
            _label.raycastTarget = false;                 // nothing to click here, so it shouldn't eat ours

            RectTransform labelRect = go.GetComponent<RectTransform>();
            labelRect.pivot = new Vector2(0f, 0.5f);
            labelRect.sizeDelta = new Vector2(700f, 40f);
            labelRect.localScale = Vector3.one;

            // Left edge of CUSTOMIZE's rect, in world space, above the new buttons.
            float leftEdge = -anchor.rect.width * anchor.pivot.x * anchor.lossyScale.x;
            // At 3.35 times the height, the label sits one more step above ADD, with its left edge
            // in line with CUSTOMIZE.
            Add(labelRect, new Vector3(leftEdge, h * 3.35f, 0f));
            Refresh();
            LateUpdate();                                 // place them now rather than a frame late
        }

        private void Add(RectTransform rt, Vector3 worldOffset)
        {
            _placed.Add(rt);
            _offsets.Add(worldOffset);
        }

        private void LateUpdate()
        {
            if (_anchor == null) return;
            for (int i = 0; i < _placed.Count; i++)
            {
                if (_placed[i] != null) _placed[i].position = _anchor.position + _offsets[i];
            }
        }

        private static RectTransform MakeButton(MenuButton template, Transform parent, string text, UnityAction onClick)
        {
            // The template is deactivated while copying, so the copy's scripts don't run before
            // it has been changed below.
            GameObject templateGo = template.gameObject;
            bool wasActive = templateGo.activeSelf;
            // The template is returned to its earlier active state right after copying, and the
            // copy is switched on only once it has been reconfigured.
            templateGo.SetActive(false);
            GameObject go = UnityEngine.Object.Instantiate(templateGo, parent);
            templateGo.SetActive(wasActive);
            go.name = "RepoBots " + text;

            // Strip localization components from the copy, so the text set below stays.
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
                if (c != null && c.GetType().Name.Contains("Locali")) UnityEngine.Object.Destroy(c);

            LayoutElement le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            // Kept out of the layout group, so it doesn't shift the page's own buttons and
            // LateUpdate alone decides where it goes.
            le.ignoreLayout = true;

            MenuButton mb = go.GetComponent<MenuButton>();
            // Both the MenuButton's stored string and the visible text are set, so either one that
            // the game redraws from shows the new label.
            mb.buttonTextString = text;

            TextMeshProUGUI tmp = go.GetComponentInChildren<TextMeshProUGUI>(true);
            if (tmp != null) tmp.text = text;

            // A fresh onClick, so none of the template's handlers come along; only ours is wired in.
            Button b = go.GetComponent<Button>();
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(onClick);

            go.SetActive(true);
            return go.GetComponent<RectTransform>();
        }

        // A press that can't do anything gets the game's refusal click instead.
        private void AddBot()
        {
            // The upper limit is the number of names available; each bot needs its own name.
            if (Plugin.BotCount.Value >= BotManager.Names.Length)
            {
                MenuManager.instance.MenuEffectClick(MenuManager.MenuClickEffectType.Close);
                return;
            }
            Plugin.BotCount.Value++;
            Refresh();
        }

        private void RemoveBot()
        {
            if (Plugin.BotCount.Value <= 0)
            {
                MenuManager.instance.MenuEffectClick(MenuManager.MenuClickEffectType.Close);
                return;
            }
            Plugin.BotCount.Value--;
            Refresh();
        }

        // The count can change elsewhere too; polling it keeps the label current.
        private void Update()
        {
            if (_shown != Plugin.BotCount.Value) Refresh();
        }

        private void Refresh()
        {
            if (_label == null) return;
            // The value shown is clamped, but _shown keeps the raw count so an out-of-range value
            // doesn't trigger a refresh on every frame.
            int n = Mathf.Clamp(Plugin.BotCount.Value, 0, BotManager.Names.Length);
            _shown = Plugin.BotCount.Value;   // what we've reacted to
            if (n == 0) { _label.text = "BOTS: NONE"; return; }

            StringBuilder sb = new StringBuilder("BOTS: ");
            for (int i = 0; i < n; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(BotManager.Names[i].ToUpperInvariant());
            }
            _label.text = sb.ToString();
        }
    }
}
