namespace EqualInteriors;

using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A bar with a title above it and a detail line below, on an overlay canvas of its own. Its objects
/// go with the scene they were made in, so the owner checks IsAlive and builds a new view.
/// </summary>
internal sealed class LoadingView
{
    private static readonly Color BarColor = new(0.95f, 0.6f, 0.1f, 1f);
    private static readonly Color FailedColor = new(0.9f, 0.15f, 0.1f, 1f);
    private readonly GameObject root;
    private readonly Image fill;
    private readonly TextMeshProUGUI title;
    private readonly TextMeshProUGUI detail;

    internal LoadingView(TMP_FontAsset font)
    {
        root = new GameObject("EqualInteriorsLoadingView");
        Canvas canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Draws above the game's HUD.
        canvas.sortingOrder = 100;
        Add<Image>("Background", 0.1f, 0.13f).color = new Color(0f, 0f, 0f, 0.6f);
        fill = Add<Image>("Fill", 0.1f, 0.13f);
        fill.type = Image.Type.Filled;
        fill.fillMethod = Image.FillMethod.Horizontal;
        title = AddText("Title", font, 24f, 0.14f, 0.19f);
        detail = AddText("Detail", font, 16f, 0.05f, 0.09f);
    }

    internal bool IsAlive => root != null && fill != null && title != null && detail != null;

    internal void Show(float progress, string titleText, string detailText, bool failed)
    {
        fill.fillAmount = System.Math.Clamp(progress, 0f, 1f);
        fill.color = title.color = failed ? FailedColor : BarColor;
        title.text = titleText;
        detail.text = detailText;
        root.SetActive(true);
    }

    internal void Hide()
    {
        if (root != null) root.SetActive(false);
    }

    internal void Dispose()
    {
        if (root != null) Object.Destroy(root);
    }

    /// <summary>A child stretched across the middle of the screen between two heights, given as fractions of it.</summary>
    private T Add<T>(string name, float bottom, float top) where T : Graphic, new()
    {
        var child = new GameObject(name);
        child.transform.SetParent(root.transform, false);
        T graphic = child.AddComponent<T>();
        graphic.rectTransform.anchorMin = new Vector2(0.3f, bottom);
        graphic.rectTransform.anchorMax = new Vector2(0.7f, top);
        graphic.rectTransform.sizeDelta = new Vector2(0f, 0f);
        return graphic;
    }

    private TextMeshProUGUI AddText(string name, TMP_FontAsset font, float size, float bottom, float top)
    {
        TextMeshProUGUI text = Add<TextMeshProUGUI>(name, bottom, top);
        text.font = font;
        text.fontSize = size;
        text.alignment = TextAlignmentOptions.Center;
        return text;
    }
}
