/*
 * Draws a poll box on the game's HUD and refreshes it from a PollHudState and a set of style
 * settings each time Update is called. Update lazily builds the widget under HUDManager's HUD
 * container through CreateWidget and places it in a screen corner with ApplyLayout. It then sizes
 * the box to the wrapped height of the localized rich-text body that BuildText composes for the
 * open or result phase. The text, background and border images are created together and cached in
 * fields, so a missing or reparented widget causes all of them to be rebuilt. Exceptions are
 * swallowed and reported to the error callback at most once.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelroNex
{
    /// <summary>
    /// The box changes only when Update is called; nothing here refreshes it on its own.
    /// </summary>
    internal sealed class PollHud
    {
        /// <summary>
        /// Receives the text of the first exception from Update; later failures are not reported
        /// because _loggedError is never cleared.
        /// </summary>
        private readonly Action<string> _logError;
        private GameObject _widgetObject;
        private CanvasGroup _canvasGroup;
        private TextMeshProUGUI _text;
        private RectTransform _textRect;
        private Image _backgroundImage;
        /// <summary>
        /// Four strips in the order top, bottom, left, right, as ConfigureBorderRect lays them out.
        /// </summary>
        private Image[] _borderImages;
        /// <summary>
        /// A 1x1 white sprite shared by the background and the borders and tinted through
        /// Image.color; it survives widget rebuilds, so its texture is made only once.
        /// </summary>
        private Sprite _borderSprite;
        private bool _loggedError;

        internal PollHud(Action<string> logError)
        {
            _logError = logError;
        }

        /// <summary>
        /// Hides the widget when the setting is off, the state is missing or the phase is Hidden;
        /// otherwise it rebuilds the widget if needed and applies every style argument, clamping
        /// numeric arguments rather than rejecting them.
        /// </summary>
        internal void Update(
            PollHudState state,
            bool enabled,
            HudAnchor anchor,
            float offsetX,
            float offsetY,
            float fontSize,
            float opacity,
            float backgroundOpacity,
            string backgroundColor,
            string enemyNameColor,
            string itemNameColor,
            string scrapNameColor,
            bool showBorder,
            float borderThickness,
            string borderColor,
            float boxWidth,
            float padding,
            bool showLatestVote)
        {
            try
            {
                // Hiding only deactivates the widget, so the same objects are reused when the poll
                // reappears.
                if (!enabled || state == null || state.Phase == PollHudPhase.Hidden)
                {
                    if (_widgetObject != null) _widgetObject.SetActive(false);
                    return;
                }

                HUDManager hud = HUDManager.Instance;
                // Without a HUD container there is nowhere to attach the widget, so the call
                // returns early and any existing widget keeps its last visibility.
                if (hud == null || hud.HUDContainer == null) return;

                // A changed parent means the HUD container was replaced, so the whole tree is
                // rebuilt under the new one; CreateWidget destroys the old tree first.
                if (_widgetObject == null || _text == null || _canvasGroup == null ||
                    _widgetObject.transform.parent != hud.HUDContainer.transform)
                {
                    CreateWidget(hud);
                }

                ApplyLayout(anchor, offsetX, offsetY);

                // Example: boxWidth 300, padding 8 and a shown 2-unit border give textPadding 10
                // (clamp range 0 to 149), so the text wraps at 280 and the box is 20 taller than
                // the text.
                float width = Mathf.Max(120f, boxWidth);
                float thickness = Mathf.Max(0f, borderThickness);
                // Border thickness is added to the padding so text does not sit under a border
                // strip; the upper clamp always leaves at least 2 units of text width.
                float textPadding = Mathf.Clamp(padding + (showBorder ? thickness : 0f), 0f, width / 2f - 1f);
                // The font size is floored at 8.
                float safeFontSize = Mathf.Max(8f, fontSize);
                _text.fontSize = safeFontSize;
                // Wraps and grows the body to its real height (multi-line with a tall font),
                // then fits it back inside the fixed box.
                _text.fontSizeMin = Mathf.Min(12f, safeFontSize);
                _text.fontSizeMax = safeFontSize;
                _text.enableAutoSizing = true;
                _text.enableWordWrapping = true;
                _textRect.offsetMin = new Vector2(textPadding, textPadding);
                _textRect.offsetMax = new Vector2(-textPadding, -textPadding);
                string body = Loc.ForFont(
                    BuildText(state, showLatestVote, enemyNameColor, itemNameColor, scrapNameColor),
                    _text.font);
                _text.text = body;

                float textWidth = Mathf.Max(1f, width - textPadding * 2f);
                // The preferred height is measured at the final wrap width (280 in the example)
                // after the text and padding are set, so it reflects the real number of wrapped
                // lines.
                float height = _text.GetPreferredValues(_text.text, textWidth, 0f).y;

                RectTransform rect = (RectTransform)_widgetObject.transform;
                // Example: text measuring 60 with padding 10 gives a height of 80; empty text
                // still gets at least the font size plus 20.
                rect.sizeDelta = new Vector2(width, Mathf.Max(safeFontSize, height) + textPadding * 2f);
                Color borderColorValue;
                // The border color goes through Unity's general HTML color parser, which also
                // accepts forms such as color names or #RGB, while the background must be exact
                // #RRGGBB via TryParseHexColor.
                if (!ColorUtility.TryParseHtmlString(borderColor, out borderColorValue))
                    borderColorValue = Color.white;
                Color background;
                if (!TryParseHexColor(backgroundColor, out background))
                    background = Color.black;
                // Background opacity scales the parsed alpha, and at 0 the image is disabled
                // rather than drawn transparent.
                background.a *= Mathf.Clamp01(backgroundOpacity);
                _backgroundImage.color = background;
                _backgroundImage.enabled = backgroundOpacity > 0f;
                // Borders are hidden when they are turned off or the thickness is 0, but they take
                // the new color either way.
                for (int i = 0; i < _borderImages.Length; i++)
                {
                    _borderImages[i].color = borderColorValue;
                    _borderImages[i].gameObject.SetActive(showBorder && thickness > 0f);
                }

                SetBorderThickness(thickness);
                // Opacity fades the text, background and borders together because the CanvasGroup
                // sits on the root.
                _canvasGroup.alpha = Mathf.Clamp01(opacity);
                _widgetObject.SetActive(true);
            }
            catch (Exception ex)
            {
                // Only the first failure is logged for the life of this instance.
                if (!_loggedError)
                {
                    _logError("Could not update the poll HUD widget: " + ex);
                    _loggedError = true;
                }
            }
        }

        /// <summary>
        /// Builds the root, text, background and four border children. The font is borrowed from
        /// the HUD's tip panel header, and if it is missing the build stops with an exception that
        /// Update catches.
        /// </summary>
        private void CreateWidget(HUDManager hud)
        {
            if (hud.tipsPanelHeader == null || hud.tipsPanelHeader.font == null)
                throw new InvalidOperationException("HUDManager tip panel font is unavailable.");
            // The previous tree is destroyed so that rebuilding does not leave a second widget on
            // screen.
            if (_widgetObject != null) UnityEngine.Object.Destroy(_widgetObject);

            _widgetObject = new GameObject("TelroNexPollWidget", typeof(RectTransform));
            _canvasGroup = _widgetObject.AddComponent<CanvasGroup>();
            // worldPositionStays false keeps the layout values relative to the new parent.
            _widgetObject.transform.SetParent(hud.HUDContainer.transform, false);

            GameObject textObject = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            textObject.transform.SetParent(_widgetObject.transform, false);
            _text = textObject.GetComponent<TextMeshProUGUI>();
            _text.font = hud.tipsPanelHeader.font;
            _text.alignment = TextAlignmentOptions.TopLeft;
            _text.enableWordWrapping = true;
            _text.enableAutoSizing = true;
            _text.richText = true;
            // Raycast targets are off on every graphic so the widget does not catch pointer input.
            _text.raycastTarget = false;
            _textRect = _text.rectTransform;
            // The text stretches over the whole box; Update later insets it by the padding through
            // offsetMin and offsetMax.
            _textRect.anchorMin = Vector2.zero;
            _textRect.anchorMax = Vector2.one;
            _textRect.offsetMin = Vector2.zero;
            _textRect.offsetMax = Vector2.zero;

            if (_borderSprite == null)
            {
                Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                texture.SetPixel(0, 0, Color.white);
                texture.Apply();
                _borderSprite = Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
            }

            GameObject backgroundObject = new GameObject("Background", typeof(RectTransform), typeof(Image));
            backgroundObject.transform.SetParent(_widgetObject.transform, false);
            // The first sibling renders first, so the background sits behind the text, and the
            // borders, which are added after the text, draw over it.
            backgroundObject.transform.SetAsFirstSibling();
            RectTransform backgroundRect = (RectTransform)backgroundObject.transform;
            backgroundRect.anchorMin = Vector2.zero;
            backgroundRect.anchorMax = Vector2.one;
            backgroundRect.offsetMin = Vector2.zero;
            backgroundRect.offsetMax = Vector2.zero;
            _backgroundImage = backgroundObject.GetComponent<Image>();
            _backgroundImage.sprite = _borderSprite;
            _backgroundImage.raycastTarget = false;

            _borderImages = new Image[4];
            for (int i = 0; i < _borderImages.Length; i++)
            {
                GameObject border = new GameObject("Border" + i, typeof(RectTransform), typeof(Image));
                border.transform.SetParent(_widgetObject.transform, false);
                RectTransform borderRect = (RectTransform)border.transform;
                Image image = border.GetComponent<Image>();
                image.sprite = _borderSprite;
                image.raycastTarget = false;
                _borderImages[i] = image;
                ConfigureBorderRect(borderRect, i);
            }
        }

        /// <summary>
        /// Pins the box's anchors and pivot to one screen corner and aligns the text toward that
        /// same corner. Any anchor value other than the three listed cases, TopRight included,
        /// lands in the top-right default.
        /// </summary>
        private void ApplyLayout(HudAnchor anchor, float offsetX, float offsetY)
        {
            Vector2 corner;
            switch (anchor)
            {
                case HudAnchor.TopLeft:
                    corner = new Vector2(0f, 1f);
                    _text.alignment = TextAlignmentOptions.TopLeft;
                    break;
                case HudAnchor.BottomLeft:
                    corner = new Vector2(0f, 0f);
                    _text.alignment = TextAlignmentOptions.BottomLeft;
                    break;
                case HudAnchor.BottomRight:
                    corner = new Vector2(1f, 0f);
                    _text.alignment = TextAlignmentOptions.BottomRight;
                    break;
                default:
                    corner = new Vector2(1f, 1f);
                    _text.alignment = TextAlignmentOptions.TopRight;
                    break;
            }

            RectTransform rect = (RectTransform)_widgetObject.transform;
            rect.anchorMin = corner;
            rect.anchorMax = corner;
            rect.pivot = corner;
            // Left corners use offsetX as given and right corners negate it; bottom corners negate
            // offsetY and top corners keep it. Example: TopRight with offsets 20 and 10 gives
            // anchoredPosition (-20, 10).
            float x = corner.x == 0f ? offsetX : -offsetX;
            float y = corner.y == 0f ? -offsetY : offsetY;
            rect.anchoredPosition = new Vector2(x, y);
        }

        /// <summary>
        /// Indices 0 and 1 stretch horizontally, so only their height is set; 2 and 3 stretch
        /// vertically and get a width. The zero in the stretched axis keeps each strip exactly as
        /// long as the box side.
        /// </summary>
        private void SetBorderThickness(float thickness)
        {
            for (int i = 0; i < _borderImages.Length; i++)
            {
                RectTransform rect = (RectTransform)_borderImages[i].transform;
                rect.sizeDelta = i < 2 ? new Vector2(0f, thickness) : new Vector2(thickness, 0f);
            }
        }

        /// <summary>
        /// Index 0 is the top edge, 1 the bottom, 2 the left and any other index the right. Each
        /// pivot sits on the box's outer edge, so the thickness grows inward.
        /// </summary>
        private static void ConfigureBorderRect(RectTransform rect, int index)
        {
            if (index == 0)
            {
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(1f, 1f);
                rect.pivot = new Vector2(0.5f, 1f);
            }
            else if (index == 1)
            {
                rect.anchorMin = new Vector2(0f, 0f);
                rect.anchorMax = new Vector2(1f, 0f);
                rect.pivot = new Vector2(0.5f, 0f);
            }
            else if (index == 2)
            {
                rect.anchorMin = new Vector2(0f, 0f);
                rect.anchorMax = new Vector2(0f, 1f);
                rect.pivot = new Vector2(0f, 0.5f);
            }
            else
            {
                rect.anchorMin = new Vector2(1f, 0f);
                rect.anchorMax = new Vector2(1f, 1f);
                rect.pivot = new Vector2(1f, 0.5f);
            }
            rect.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Produces the localized body. For Result it is a header, a winner line and an optional
        /// target or failure line; otherwise it is a countdown title, two option rows and an
        /// optional latest-vote line.
        /// </summary>
        private static string BuildText(PollHudState state, bool showLatestVote, string enemyNameColor, string itemNameColor, string scrapNameColor)
        {
            if (state.Phase == PollHudPhase.Result)
            {
                // A skipped poll has no winner, so the third template argument is empty.
                if (state.ResultKind == PollResultKind.NoVotesSkipped)
                {
                    return Loc.T("poll.hud.result",
                        Loc.T("poll.hud.result.header"),
                        Loc.T("poll.hud.result.skipped.body"),
                        "");
                }
                // Any WinnerIndex other than 0 selects option 2 and its votes.
                int winnerVotes = state.WinnerIndex == 0 ? state.Votes1 : state.Votes2;
                string winner = Loc.T("poll.hud.result.won",
                    ColorizeOptionName(
                        state.WinnerIndex == 0 ? state.Option1 : state.Option2,
                        state.WinnerIndex == 0 ? state.Option1Kind : state.Option2Kind,
                        enemyNameColor,
                        itemNameColor,
                        scrapNameColor),
                    winnerVotes);
                string target = "";
                // The target line appears only for a successful spawn with a named player or for a
                // failed spawn; other result kinds leave it empty.
                if (state.ResultKind == PollResultKind.Spawned && !string.IsNullOrEmpty(state.TargetPlayerName))
                    target = Loc.T("poll.hud.result.target", state.TargetPlayerName);
                else if (state.ResultKind == PollResultKind.SpawnFailed)
                    target = Loc.T("poll.hud.result.failure", GetFailureReasonText(state.FailureReason));
                return Loc.T("poll.hud.result", Loc.T("poll.hud.result.header"), winner, target);
            }

            // Percentages are rounded per option: 2 and 1 votes show 67 and 33, and with no votes
            // both rows show 0.
            int total = state.Votes1 + state.Votes2;
            int percent1 = total > 0 ? Mathf.RoundToInt(state.Votes1 * 100f / total) : 0;
            int percent2 = total > 0 ? Mathf.RoundToInt(state.Votes2 * 100f / total) : 0;
            string option1 = Loc.T("poll.hud.option",
                Loc.T("poll.hud.command1"),
                ColorizeOptionName(state.Option1, state.Option1Kind, enemyNameColor, itemNameColor, scrapNameColor),
                ColorizeVotes(state.Votes1),
                percent1);
            string option2 = Loc.T("poll.hud.option",
                Loc.T("poll.hud.command2"),
                ColorizeOptionName(state.Option2, state.Option2Kind, enemyNameColor, itemNameColor, scrapNameColor),
                ColorizeVotes(state.Votes2),
                percent2);
            // Only a strict lead is marked, so a tie marks neither row.
            if (state.Votes1 > state.Votes2) option1 = Loc.T("poll.hud.option.leading", option1);
            else if (state.Votes2 > state.Votes1) option2 = Loc.T("poll.hud.option.leading", option2);

            // The countdown rounds up, so 4.2 seconds left shows as 5.
            string text = Loc.T("poll.hud.title", Mathf.CeilToInt(state.SecondsLeft)) + "\n" + option1 + "\n" + option2;
            if (showLatestVote)
            {
                // The latest vote is shown only when there is a username and an option index of 0
                // or 1; anything else shows the "none" text.
                string latest = !string.IsNullOrEmpty(state.LatestVoteUsername) &&
                    state.LatestVoteOptionIndex >= 0 && state.LatestVoteOptionIndex <= 1
                    ? Loc.T("poll.hud.latest",
                        state.LatestVoteUsername,
                        ColorizeOptionName(
                            state.LatestVoteOptionIndex == 0 ? state.Option1 : state.Option2,
                            state.LatestVoteOptionIndex == 0 ? state.Option1Kind : state.Option2Kind,
                            enemyNameColor,
                            itemNameColor,
                            scrapNameColor))
                    : Loc.T("poll.hud.latest.none");
                text += "\n" + latest;
            }
            return text;
        }

        /// <summary>
        /// Strips a network prefix if one is present, picks a color by kind and wraps the localized
        /// name in a TextMeshPro color tag.
        /// </summary>
        private static string ColorizeOptionName(string name, OptionKind kind, string enemyNameColor, string itemNameColor, string scrapNameColor)
        {
            // A sentinel prefix supplied with the option name decides the option kind.
            if (!string.IsNullOrEmpty(name) && name.StartsWith(PollOption.NetworkItemPrefix, StringComparison.Ordinal))
            {
                kind = OptionKind.Item;
                name = name.Substring(PollOption.NetworkItemPrefix.Length);
            }
            else if (!string.IsNullOrEmpty(name) && name.StartsWith(PollOption.NetworkScrapPrefix, StringComparison.Ordinal))
            {
                kind = OptionKind.Scrap;
                name = name.Substring(PollOption.NetworkScrapPrefix.Length);
            }
            // Missing or malformed color settings fall back to a fixed default per kind.
            string colorHex = kind == OptionKind.Enemy
                ? GetHexColor(enemyNameColor, "#FF5A5A")
                : kind == OptionKind.Scrap
                    ? GetHexColor(scrapNameColor, "#4DD2FF")
                    : GetHexColor(itemNameColor, "#3399FF");
            // Item and scrap names both go through Loc.ItemName; only enemies use Loc.EnemyName.
            string display = kind == OptionKind.Enemy ? Loc.EnemyName(name) : Loc.ItemName(name);
            return "<color=" + colorHex + ">" + display + "</color>";
        }

        /// <summary>
        /// Vote counts always use one fixed color, regardless of the settings.
        /// </summary>
        private static string ColorizeVotes(int votes)
        {
            return "<color=#FFD166>" + votes + "</color>";
        }

        /// <summary>
        /// Returns the setting normalized to uppercase #RRGGBB with alpha dropped, or the fallback
        /// when the setting is not exact #RRGGBB; for example, "#ff5a5a" becomes "#FF5A5A".
        /// </summary>
        private static string GetHexColor(string value, string fallback)
        {
            Color color;
            return TryParseHexColor(value, out color)
                ? "#" + ColorUtility.ToHtmlStringRGB(color)
                : fallback;
        }

        /// <summary>
        /// Accepts only a '#' followed by exactly six hex digits, rejecting the shorter forms and
        /// names that Unity's parser would take; color is black on every rejected input.
        /// </summary>
        private static bool TryParseHexColor(string value, out Color color)
        {
            color = Color.black;
            if (string.IsNullOrEmpty(value) || value.Length != 7 || value[0] != '#') return false;
            for (int i = 1; i < value.Length; i++)
            {
                if (!Uri.IsHexDigit(value[i])) return false;
            }
            return ColorUtility.TryParseHtmlString(value, out color);
        }

        /// <summary>
        /// Codes without a case here, such as Unknown from the network layer, fall back to the
        /// general failure text.
        /// </summary>
        private static string GetFailureReasonText(PollFailureReasonCode reason)
        {
            switch (reason)
            {
                case PollFailureReasonCode.NotInGame:
                    return Loc.T("poll.hud.failure.notInGame");
                case PollFailureReasonCode.NotHost:
                    return Loc.T("poll.hud.failure.notHost");
                case PollFailureReasonCode.ShipNotLanded:
                    return Loc.T("poll.hud.failure.shipNotLanded");
                case PollFailureReasonCode.Blocked:
                    return Loc.T("poll.hud.failure.blocked");
                case PollFailureReasonCode.NestMissing:
                    return Loc.T("poll.hud.failure.nestMissing");
                case PollFailureReasonCode.Cooldown:
                    return Loc.T("poll.hud.failure.cooldown");
                case PollFailureReasonCode.EnemyCap:
                    return Loc.T("poll.hud.failure.enemyCap");
                case PollFailureReasonCode.EnemyLimit:
                    return Loc.T("poll.hud.failure.enemyLimit");
                case PollFailureReasonCode.NoEligiblePlayer:
                    return Loc.T("poll.hud.failure.noPlayer");
                case PollFailureReasonCode.NoWalkableSpot:
                    return Loc.T("poll.hud.failure.noWalkableSpot");
                case PollFailureReasonCode.ItemNoEligiblePlayer:
                    return Loc.T("poll.hud.failure.itemNoPlayer");
                case PollFailureReasonCode.ItemBlocked:
                    return Loc.T("poll.hud.failure.itemBlocked");
                case PollFailureReasonCode.ItemSpawnFailed:
                    return Loc.T("poll.hud.failure.itemSpawnFailed");
                default:
                    return Loc.T("poll.hud.failure.general");
            }
        }
    }
}
