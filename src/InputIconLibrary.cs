using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Resolves keyboard and gamepad icons by the game's current key bindings. For each action the
/// binding holds keyboard keys plus a controller button. Icons are loaded from
/// StreamingAssets at runtime and cached.
/// </summary>
public static class InputIconLibrary
{
    /// <summary>
    /// Subfolder names under StreamingAssets/Sprites/Icons/Input; each also prefixes the cache key.
    /// </summary>
    public const string XboxFolder = "xbox";
    public const string PlayStationFolder = "playstation";
    public const string KeyboardFolder = "keyboard";
    public const string UiFolder = "ui";

    /// <summary>The controller icon pack currently matching the detected prompt family (PlayStation/Xbox).</summary>
    public static string ControllerStyle =>
        GamepadInput.PromptFamily == GamepadInput.Family.PlayStation ? PlayStationFolder : XboxFolder;

    /// <summary>
    /// The icon to show for an action given the binding: the mapped controller button when a
    /// gamepad is in use (falling back to the keyboard key), otherwise the mapped keyboard key
    /// (falling back to the controller button).
    /// </summary>
    public static Sprite GetIconForAction(KeyBindingManager.GameAction action) =>
        GetIconForAction(action, CursorModeService.UsingController);

    /// <summary>Same as <see cref="GetIconForAction(KeyBindingManager.GameAction)"/> but with
    /// the controller choice made explicit.</summary>
    public static Sprite GetIconForAction(KeyBindingManager.GameAction action, bool preferController)
    {
        // With no binding manager there is nothing to resolve, so the icon stays hidden.
        var manager = KeyBindingManager.Instance;
        if (null == manager) return null;

        var keys = manager.GetKeys(action);
        if (null == keys || 0 == keys.Length) return null;

        // Slots 0 and 1 hold keyboard keys and slot 2 the controller button; a binding of one or
        // two keys has no controller button.
        var controllerKey = keys.Length > 2 ? keys[2] : KeyCode.None;
        var keyboardKey = FirstKeyboardKey(keys);

        // A controller icon that fails to load falls through to the keyboard key rather than
        // showing nothing.
        if (preferController && KeyCode.None != controllerKey)
        {
            var gamepadIcon = GetIcon(ControllerStyle, controllerKey);
            if (null != gamepadIcon) return gamepadIcon;
        }

        var keyIcon = GetIcon(KeyboardFolder, keyboardKey);
        if (null != keyIcon) return keyIcon;

        // Last resort: on keyboard input with no usable key icon, show the controller button
        // instead; GetIcon returns null for KeyCode.None.
        return GetIcon(ControllerStyle, controllerKey);
    }

    private static KeyCode FirstKeyboardKey(KeyCode[] keys)
    {
        // Only the first two slots count as keyboard keys, so a key in slot 2 is never treated as
        // one.
        var count = Mathf.Min(2, keys.Length);
        for (int i = 0; i < count; i++)
        {
            if (KeyCode.None != keys[i]) return keys[i];
        }
        return KeyCode.None;
    }

    public static Sprite GetIcon(string folder, KeyCode key)
    {
        if (KeyCode.None == key) return null;
        // File names are the lower-cased KeyCode name, e.g. KeyCode.Space looks up "space.png".
        return GetIcon(folder, key.ToString().ToLowerInvariant());
    }

    public static Sprite GetIcon(string folder, string file)
    {
        if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(file)) return null;

        // The folder is part of the key so the same button name in the xbox and playstation packs
        // caches separately.
        var cacheKey = folder + "/" + file;
        if (Cache.TryGetValue(cacheKey, out var cached)) return cached;

        var path = Path.Combine(Application.streamingAssetsPath, "Sprites", "Icons", "Input", folder, file + ".png");
        if (!File.Exists(path))
        {
            // Misses are cached as null so a missing file is not probed on every refresh; a file
            // added later is not picked up until the cache is rebuilt.
            Cache[cacheKey] = null;
            return null;
        }

        // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded image.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!texture.LoadImage(File.ReadAllBytes(path)))
        {
            Object.Destroy(texture);
            Cache[cacheKey] = null;
            return null;
        }

        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        texture.anisoLevel = 0;

        // Centre pivot at 100 pixels per unit.
        var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.one * 0.5f, 100f);
        sprite.name = cacheKey;
        Cache[cacheKey] = sprite;
        return sprite;
    }

    /// <summary>Points <paramref name="image"/> at the current icon for the action and hides it when there is none.</summary>
    public static void Apply(Image image, KeyBindingManager.GameAction action)
    {
        if (null == image) return;

        var icon = GetIconForAction(action);
        image.sprite = icon;
        // Disabling on null keeps the Image from drawing a blank quad for actions without an icon.
        image.enabled = null != icon;
    }

    private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
}
